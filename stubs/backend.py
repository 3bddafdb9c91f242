"""Stand-in for the product's own backend (website_base_url, its /api and /api/usage, and server_url).

- /api/usage/license/check and /activate: always refuse (required, not allowed, with a reason); nothing here
  can activate a client.
- /api/usage/events (any other POST under /api/usage/): usage events, appended to <state>/usage_events.jsonl.
- /api/auth/register, /login, /me: accounts in <state>/accounts.json (salted SHA-256), tokens in
  <state>/sessions.json; errors as {"detail": ...}.
- /api/sync/settings, draws, bet-records, decisions, runtime: kept per account under <state>/sync/<user>/;
  /api/sync/ai-balance answers the account's balance fields from accounts.json (0 for a new account).
- /api/usage/deduction-schemes/summary and /latest-prediction: the 18 schemes the client knows, run on the
  draw stand-in's own PK10JSC draws (stubs/draws.py).
- /report (server_url): the latest draw report per lottery, <state>/draw_report_<code>.json.
- /analysis: a plain page of an account's uploaded data (?user=<name>; without it, the list of accounts).
"""
import datetime
import hashlib
import html
import json
import os
import re
import secrets
import threading

import server
from draws import history, interval

LOCK = threading.Lock()
LOTTERY = "PK10JSC"  # the deduction endpoints carry no lottery code; the schemes run on 极速赛车
SCHEME_NAMES = ["位置查询", "位置动态", "基线对照", "自动切换", "动态捕捉", "近期号码", "位置次数", "AI数据",
                "连号查询", "号码模式", "方1", "方2", "方3", "方4", "方5", "方6", "方7", "方8"]
BALLS = range(1, 11)
# 方k is the client's k-th scheme pool window (AppSettings.CreateDefaultDynamicBefore/After): k-th of these before the
# center, 7 minus it after
POOL_BEFORE = [1, 2, 3, 4, 5, 6, 0, 7]


# ---- files -------------------------------------------------------------------------------------------
def _path(req, *parts):
    return os.path.join(req.state_dir, *parts)


def _load(path, default):
    try:
        with open(path, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


def _save(path, obj):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False)
    os.replace(path + ".tmp", path)


def _append(path, lines):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "a", encoding="utf-8") as f:
        for line in lines:
            f.write(line + "\n")


def _now():
    return datetime.datetime.now().isoformat(timespec="seconds")


def _detail(text, status):
    return server.reply_json({"detail": text}, status)


# ---- licence and usage ---------------------------------------------------------------------------------
def license_answer(req, activate):
    body = req.json() or {}
    client = str(body.get("client_id") or "")
    if not client:
        reason = "客户端标识无效"
    elif activate:
        reason = "激活码无效或已过期"
    else:
        reason = "需要后台激活后才能使用（客户端 %s）" % client[:12]
    return server.reply_json({"required": True, "allowed": False, "activated": False, "reason": reason,
                              "status_label": "待激活", "license_expires_at": "", "days_left": "0",
                              "message": reason if activate else ""})


def usage_event(req):
    event = req.json()
    if not isinstance(event, dict):
        return _detail("请求格式错误", 400)
    event["received_at"] = _now()
    with LOCK:
        _append(_path(req, "usage_events.jsonl"), [json.dumps(event, ensure_ascii=False)])
    return server.reply_json({"ok": True})


# ---- accounts ------------------------------------------------------------------------------------------
def _hash(salt, password):
    return hashlib.sha256((salt + password).encode("utf-8")).hexdigest()


def register(req):
    body = req.json() or {}
    user, password = str(body.get("username") or "").strip(), str(body.get("password") or "")
    if not user or not password:
        return _detail("用户名和密码不能为空", 400)
    with LOCK:
        accounts = _load(_path(req, "accounts.json"), {})
        if user in accounts:
            return _detail("用户名已存在", 409)
        salt = secrets.token_hex(8)
        accounts[user] = {"salt": salt, "password": _hash(salt, password), "created_at": _now(),
                          "ai_power_balance": 0, "ai_enabled_pct": 0, "manual_override": False,
                          "synced_with_client": False, "updated_at": _now()}
        _save(_path(req, "accounts.json"), accounts)
    return server.reply_json({"ok": True, "username": user})


def login(req):
    body = req.json() or {}
    user, password = str(body.get("username") or "").strip(), str(body.get("password") or "")
    account = _load(_path(req, "accounts.json"), {}).get(user)
    if account is None or _hash(account["salt"], password) != account["password"]:
        return _detail("用户名或密码错误", 401)
    token = secrets.token_hex(16)
    expires = (datetime.datetime.utcnow() + datetime.timedelta(days=30)).strftime("%Y-%m-%dT%H:%M:%SZ")
    with LOCK:
        sessions = _load(_path(req, "sessions.json"), {})
        sessions[token] = {"username": user, "machine_id": str(body.get("machine_id") or ""),
                           "machine_name": str(body.get("machine_name") or ""), "expires": expires}
        _save(_path(req, "sessions.json"), sessions)
    return server.reply_json({"ok": True, "username": user, "token": token, "expires": expires})


def session_user(req):
    token = req.headers.get("X-Auth-Token") or ""
    auth = req.headers.get("Authorization") or ""
    if not token and auth.startswith("Bearer "):
        token = auth[7:].strip()
    session = _load(_path(req, "sessions.json"), {}).get(token) if token else None
    if session is None or session["expires"] < datetime.datetime.utcnow().strftime("%Y-%m-%dT%H:%M:%SZ"):
        return None
    return session["username"]


def _user_dir(req, user):
    return _path(req, "sync", re.sub(r"[^\w.-]", "_", user))


# ---- cloud sync ----------------------------------------------------------------------------------------
def sync(req, user, what):
    if what == "ai-balance" and req.method == "GET":
        a = _load(_path(req, "accounts.json"), {}).get(user, {})
        return server.reply_json({"ok": True, "username": user, "ai_power_balance": a.get("ai_power_balance", 0),
                                  "ai_enabled_pct": a.get("ai_enabled_pct", 0),
                                  "manual_override": a.get("manual_override", False),
                                  "synced_with_client": a.get("synced_with_client", False),
                                  "updated_at": a.get("updated_at", "")})
    body = req.json()
    if not isinstance(body, dict):
        return _detail("请求格式错误", 400)
    code = re.sub(r"[^\w-]", "_", str(body.get("lottery_code") or ""))
    folder = _user_dir(req, user)
    with LOCK:
        if what == "settings" and req.method == "PUT":
            _save(os.path.join(folder, "settings.json"), {"settings_json": body.get("settings_json", ""),
                  "client_updated_at": body.get("client_updated_at", ""), "received_at": _now()})
            return server.reply_json({"ok": True})
        if what == "runtime" and req.method == "PUT":
            _save(os.path.join(folder, "runtime_%s.json" % code),
                  {"snapshot_json": body.get("snapshot_json", ""), "received_at": _now()})
            return server.reply_json({"ok": True})
        records = body.get("records")
        if req.method != "POST" or not isinstance(records, list):
            return None
        if what == "draws":
            path = os.path.join(folder, "draws_%s.json" % code)
            kept = _load(path, {})
            for r in records:
                if isinstance(r, dict) and r.get("draw_number"):
                    kept[str(r["draw_number"])] = r
            _save(path, kept)
            return server.reply_json({"ok": True, "received": len(records), "total": len(kept)})
        if what in ("bet-records", "decisions"):
            _append(os.path.join(folder, "%s_%s.jsonl" % (what, code)),
                    [json.dumps(r, ensure_ascii=False) for r in records])
            return server.reply_json({"ok": True, "received": len(records)})
    return None


# ---- deduction schemes ---------------------------------------------------------------------------------
def _ranked(score):
    """The eight balls with the highest score (ties: smaller ball first)."""
    return sorted(BALLS, key=lambda b: (-score.get(b, 0), b))[:8]


def _freq(h, n):
    score = {}
    for b in h[:n]:
        score[b] = score.get(b, 0) + 1
    return score


def _omission(h, b):
    return h.index(b) if b in h else len(h)


def _wrap(b):
    return (b - 1) % 10 + 1


def predict(scheme, rows, p):
    """Eight balls for position p (0-based) from earlier draws `rows` (newest first); the center ball is the
    latest ball at p. Each named scheme ranks the ten balls its own way; 方k is the window of eight balls
    around the center with POOL_BEFORE[k-1] before it."""
    h = [r[p] for r in rows]
    c = h[0]
    if scheme == "位置查询":
        return _ranked(_freq(h, 30))
    if scheme == "位置动态":
        return _ranked(_freq(h, 10))
    if scheme == "基线对照":  # all but the two latest balls of the position
        return [b for b in BALLS if b not in h[:2]][:8]
    if scheme == "自动切换":  # 位置查询 while it hits, 位置动态 after a miss
        return predict("位置查询" if c in predict("位置查询", rows[1:], p) else "位置动态", rows, p)
    if scheme == "动态捕捉":  # longest absent first
        return _ranked({b: _omission(h, b) for b in BALLS})
    if scheme == "近期号码":  # latest seen first
        return _ranked({b: -_omission(h, b) for b in BALLS})
    if scheme == "位置次数":
        return _ranked(_freq(h, 60))
    if scheme == "AI数据":  # this and the neighbouring positions over ten draws
        return _ranked(_freq([r[q] for r in rows[:10] for q in (p - 1, p, p + 1) if 0 <= q < len(r)], 30))
    if scheme == "连号查询":
        return [_wrap(c + d) for d in (1, -1, 2, -2, 3, -3, 4, -4)]
    if scheme == "号码模式":  # what followed the center ball at this position
        return _ranked(_freq([h[i - 1] for i in range(1, min(len(h), 60)) if h[i] == c], 60))
    before = POOL_BEFORE[int(scheme[1:]) - 1]
    return [_wrap(c + d) for d in range(-before, 8 - before)]


def summary(req):
    try:
        minutes = max(1, min(24 * 60, int(req.arg("minutes", "60"))))
    except ValueError:
        minutes = 60
    since = datetime.datetime.now() - datetime.timedelta(minutes=minutes)
    draws = history(LOTTERY, minutes * 60 // interval(LOTTERY) + 61)
    window = [i for i, d in enumerate(draws) if d["time"] >= since and i + 60 < len(draws)]
    rows = [d["numbers"] for d in draws]
    schemes = []
    for name in SCHEME_NAMES:
        hits = misses = round_miss_3 = 0
        for p in range(10):
            streak = 0
            for i in reversed(window):  # oldest first
                if rows[i][p] in predict(name, rows[i + 1:], p):
                    hits, streak = hits + 1, 0
                else:
                    misses, streak = misses + 1, streak + 1
                    if streak == 3:  # three misses in a row at a position make one round_miss_3
                        round_miss_3, streak = round_miss_3 + 1, 0
        schemes.append({"name": name, "round_miss_3": round_miss_3, "hits": hits, "misses": misses})
    return server.reply_json({"ok": True, "lottery_code": LOTTERY, "minutes": minutes, "draw_count": len(window),
                              "schemes": schemes})


def latest_prediction(req):
    scheme = req.arg("scheme").strip()
    if scheme not in SCHEME_NAMES:
        return _detail("未知方案", 404)
    draws = history(LOTTERY, 61)
    rows = [d["numbers"] for d in draws]
    positions = [{"position": p + 1, "center_ball": rows[0][p],
                  "codes": "".join(str(b % 10) for b in predict(scheme, rows, p))} for p in range(10)]
    return server.reply_json({"ok": True, "scheme": scheme, "lottery_code": LOTTERY, "draw": draws[0]["draw"],
                              "positions": positions})


# ---- draw report and the analysis page -----------------------------------------------------------------
def draw_report(req):
    body = req.json()
    if not isinstance(body, dict):
        return _detail("请求格式错误", 400)
    code = re.sub(r"[^\w-]", "_", str(body.get("lottery_code") or "UNKNOWN"))
    body["received_at"] = _now()
    with LOCK:
        _save(_path(req, "draw_report_%s.json" % code), body)
    return server.reply_json({"ok": True})


def analysis(req):
    user = req.arg("user")
    accounts = _load(_path(req, "accounts.json"), {})
    out = ["<!DOCTYPE html><meta charset='utf-8'><title>个人数据后台</title><h1>个人数据后台</h1>"]
    if user not in accounts:
        out.append("<p>账号：</p><ul>")
        out += ["<li><a href='?user=%s'>%s</a></li>" % (html.escape(u, True), html.escape(u)) for u in accounts]
        out.append("</ul>")
        return server.reply_text("".join(out), 200, "text/html; charset=utf-8")
    out.append("<h2>%s</h2>" % html.escape(user))
    folder = _user_dir(req, user)
    for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        with open(os.path.join(folder, name), encoding="utf-8") as f:
            text = f.read()
        if name.startswith("draws_"):
            kept = json.loads(text)
            lines = ["%s  %s" % (k, " ".join(map(str, kept[k].get("numbers", [])))) for k in sorted(kept, reverse=True)]
            text = "共 %d 期\n" % len(kept) + "\n".join(lines[:50])
        elif name.endswith(".jsonl"):
            lines = text.splitlines()
            text = "共 %d 条\n" % len(lines) + "\n".join(lines[-50:])
        out.append("<h3>%s</h3><pre>%s</pre>" % (html.escape(name), html.escape(text)))
    if len(out) == 2:
        out.append("<p>还没有上传的数据。</p>")
    return server.reply_text("".join(out), 200, "text/html; charset=utf-8")


# ---- routing -------------------------------------------------------------------------------------------
def handle(req):
    path = req.path.rstrip("/")
    if path in ("/api/usage/license/check", "/api/usage/license/activate") and req.method == "POST":
        return license_answer(req, path.endswith("activate"))
    if path == "/api/usage/deduction-schemes/summary" and req.method == "GET":
        return summary(req)
    if path == "/api/usage/deduction-schemes/latest-prediction" and req.method == "GET":
        return latest_prediction(req)
    if path.startswith("/api/usage/") and req.method == "POST":
        return usage_event(req)
    if path == "/api/auth/register" and req.method == "POST":
        return register(req)
    if path == "/api/auth/login" and req.method == "POST":
        return login(req)
    if path == "/api/auth/me" or path.startswith("/api/sync/"):
        user = session_user(req)
        if user is None:
            return _detail("会话无效或已过期，请重新登录", 401)
        if path == "/api/auth/me":
            return server.reply_json({"ok": True, "username": user})
        return sync(req, user, path[len("/api/sync/"):])
    if path == "/report" and req.method == "POST":
        return draw_report(req)
    if path == "/analysis" and req.method == "GET":
        return analysis(req)
    return None
