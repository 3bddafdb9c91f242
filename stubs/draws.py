"""Stand-in for the draw site (profile "domain", default 91600.vip) and the api68 backup draw API.

  GET /v5/lottery/history?code=PK10JSC&size=N   the site (SiteLotteryFetcher): JSON
      {"code":0,"lottery":"PK10JSC","list":[{"issue":"…","opentime":"yyyy-MM-dd HH:mm:ss","opencode":"3,10,1,…"}]}
  GET /api68?lotCode=PK10JSC&rows=N             the api68 backup (OpenLotteryFetcher, profile "open_api_url"):
      plain text, one draw a line, newest first: issue|yyyy-MM-dd HH:mm:ss|03,10,01,…
  Without size/rows: the current session's draws. An unknown lottery code gets an empty list / empty text.

Draws follow the rules the program knows: PK10JSC and LUCKYSB draw a permutation of 1-10 over ten positions
every 75 s, SSCJSC draws five digits 0-9 every 60 s. The day's session starts at 07:00 local time (closed
06:00-07:00, as DaySession says); draw numbers are the session date and the draw's sequence number of that
session (yyyyMMdd + 4 digits). Each draw is a pure function of lottery code and draw number, so the history
is the same across restarts. Only draws whose time has come are served.
"""
import datetime
import hashlib

import server

INTERVAL = {"PK10JSC": 75, "LUCKYSB": 75, "SSCJSC": 60}
SESSION_START_HOUR = 7
SESSION_HOURS = 23  # 07:00 to 06:00 next day


def interval(code):
    return INTERVAL.get(code.upper(), 75)


def numbers(code, draw_number):
    """The balls of one draw: a permutation of 1-10, or five digits 0-9 for SSCJSC."""
    code = code.upper()
    seed = hashlib.sha256(("%s:%s" % (code, draw_number)).encode("ascii")).digest()
    if code == "SSCJSC":
        return [b % 10 for b in seed[:5]]
    balls = list(range(1, 11))
    for i in range(9, 0, -1):
        j = seed[i] % (i + 1)
        balls[i], balls[j] = balls[j], balls[i]
    return balls


def session_start(now):
    start = now.replace(hour=SESSION_START_HOUR, minute=0, second=0, microsecond=0)
    return start if now >= start else start - datetime.timedelta(days=1)


def history(code, count=None, now=None):
    """Draws up to now, newest first: dicts with draw (str), time (local datetime) and numbers.
    count=None gives the current session's draws; a larger count reaches back into earlier sessions."""
    now = now or datetime.datetime.now()
    step = datetime.timedelta(seconds=interval(code))
    per_session = int(SESSION_HOURS * 3600 // interval(code))
    out = []
    start = session_start(now)
    while True:
        seq = min(per_session, int((now - start) // step))
        while seq >= 1:
            draw = start.strftime("%Y%m%d") + "%04d" % seq
            out.append({"draw": draw, "time": start + seq * step, "numbers": numbers(code, draw)})
            if count is not None and len(out) >= count:
                return out
            seq -= 1
        if count is None or len(out) >= count:
            return out
        start -= datetime.timedelta(days=1)


TIME_FORMAT = "%Y-%m-%d %H:%M:%S"


def _count(text):
    try:
        return max(1, min(5000, int(text)))
    except ValueError:
        return None


def handle(req):
    if req.path == "/v5/lottery/history":
        code = req.arg("code").upper()
        rows = history(code, _count(req.arg("size"))) if code in INTERVAL else []
        return server.reply_json({"code": 0, "lottery": code, "list": [
            {"issue": d["draw"], "opentime": d["time"].strftime(TIME_FORMAT), "opencode": ",".join(map(str, d["numbers"]))}
            for d in rows]})
    if req.path.rstrip("/") == "/api68":
        code = req.arg("lotCode").upper()
        rows = history(code, _count(req.arg("rows"))) if code in INTERVAL else []
        return server.reply_text("".join("%s|%s|%s\n" % (d["draw"], d["time"].strftime(TIME_FORMAT), ",".join("%02d" % n for n in d["numbers"]))
                                         for d in rows))
    return None
