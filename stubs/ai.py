"""Stand-in for the OpenAI-style chat-completion service that SmartAiClient posts to (DeepSeek, 豆包, 智谱, 硅基流动).

POST .../chat/completions with "Authorization: Bearer <key>". Known keys: TEST_KEYS below, plus one key a line in
<state>/ai_keys.txt. Any other key gets HTTP 401 with the provider's error body. A known key gets the provider's
envelope (choices[0].message.content), the content computed from the draw history in the prompt:
  "请只回复OK"                           -> OK
  第p名/近n期 ... (Predict)              -> {"cells":[{"n":..}x10]}, balls ranked by recency-weighted frequency at p
  号码q/n期 ... (PredictNumber)          -> {"cells":[{"n":..}x10]}, balls ranked by the co-occurrence/follow counts
  任务:本地已选定方案映射 / 任务:方案竞技场 -> {"reason","feedback","predictions":[{"pos":p,"codes":"8 digits"}x10]}
                                           (方案竞技场: each item also has the "pick" the prompt asks for, the Top1 name or 融合)
"""
import hashlib
import json
import os
import re

from server import reply_json

TEST_KEYS = ("sk-hmjc-test-0001", "sk-hmjc-test-0002")
TEMPLATES = ([1, 2, 3, 4, 5, 6, 7, 8, 9, 10], [6, 3, 1, 4, 5, 7, 9, 2, 8, 10])


def known_keys(state_dir):
    keys = set(TEST_KEYS)
    try:
        with open(os.path.join(state_dir, "ai_keys.txt"), encoding="utf-8") as f:
            keys.update(line.strip() for line in f if line.strip())
    except OSError:
        pass
    return keys


def ball(text):
    n = int(text)
    return 10 if n == 0 else n


def tie(salt, b):
    return hashlib.sha256(("%s:%d" % (salt, b)).encode("utf-8")).digest()[0]


def ranked(score, salt):
    order = sorted(range(1, 11), key=lambda b: (-score[b], tie(salt, b)))
    if order in TEMPLATES:
        order[8], order[9] = order[9], order[8]
    return order


def position_scores(history):
    """Newer draws weigh more; a ball long missing gets a small pull back."""
    score = {b: 0.0 for b in range(1, 11)}
    for i, b in enumerate(history):
        score[b] += 1.0 / (1.0 + 0.1 * i)
    for b in score:
        missing = history.index(b) if b in history else len(history)
        score[b] += 0.02 * min(missing, 20)
    return score


def cells(order):
    return json.dumps({"cells": [{"n": b} for b in order]}, separators=(",", ":"))


def salt_of(prompt):
    m = re.search(r"实例:([^；。\n]*)", prompt)
    return m.group(1) if m else ""


def answer_position(prompt):
    m = re.match(r"第(\d+)名/近\d+期\(设定N=\d+\):([\d,]*)", prompt)
    history = [ball(x) for x in m.group(2).split(",") if x]
    return cells(ranked(position_scores(history), salt_of(prompt) + m.group(1)))


def answer_number(prompt):
    def pairs(marker):
        return re.findall(r"(\d+):(\d+)", prompt.split(marker, 1)[1].split("\n", 1)[0])
    missing = dict((ball(b), int(c)) for b, c in pairs("遗漏期数:"))
    score = dict((b, -1.0) for b in range(1, 11))
    for b, c in pairs("次数:"):
        score[ball(b)] = int(c) - 0.01 * missing.get(ball(b), 0)
    return cells(ranked(score, prompt.split(" ", 1)[0]))


def answer_rank(prompt):
    draws = [[ball(x) for x in line.split(":", 1)[1].split()] for line in prompt.splitlines()
             if re.match(r"^\d{6,}:[\d ]+$", line.strip())]
    bases, centers = {}, {}
    for m in re.finditer(r"- 第(\d+)名 中心(\d+)[^\n]*", prompt):
        p = int(m.group(1))
        centers[p] = int(m.group(2))
        local = re.search(r"本地8码:(\d{8})", m.group(0))
        top = re.search(r"第%d名[^\n]*\n\s+Top1 [^\n]*8码:(\d{8})" % p, prompt)
        code = local or top
        bases[p] = [ball(c) for c in code.group(1)] if code else []
    predictions = []
    for p in range(1, 11):
        history = [d[p - 1] for d in draws if len(d) >= p]
        score = position_scores(history)
        for b in bases.get(p, []):
            score[b] += 1.5
        if centers.get(p, 0) > 0:
            score[ball(centers[p])] += 100.0
        codes = ranked(score, "rank%d" % p)[:8]
        item = {"pos": p, "codes": "".join(str(b % 10) for b in codes)}
        if "任务:方案竞技场" in prompt:
            pick = re.search(r"第%d名[^\n]*\n\s+Top1 ([^\n(]+)\(分" % p, prompt)
            item["pick"] = pick.group(1) if pick else "融合"
        predictions.append(item)
    first = [d[0] for d in draws if d]
    hot = max(range(1, 11), key=lambda b: (first.count(b), -first.index(b) if b in first else -99))
    body = {"reason": "按近%d期走势微调各位置8码" % len(draws),
            "feedback": "第1名近%d期%d号最热，各位置保留中心号并按近期频次替换边缘号" % (len(draws), hot),
            "predictions": predictions}
    return json.dumps(body, ensure_ascii=False, separators=(",", ":"))


def handle(req):
    if req.method != "POST" or not req.path.endswith("/chat/completions"):
        return None
    auth = req.headers.get("Authorization") or ""
    key = auth[7:].strip() if auth.startswith("Bearer ") else ""
    if key not in known_keys(req.state_dir):
        return reply_json({"error": {"message": "Authentication Fails (invalid api key)",
                                     "type": "authentication_error", "code": "invalid_api_key"}}, 401)
    body = req.json() or {}
    messages = body.get("messages") or []
    prompt = messages[-1].get("content", "") if messages else ""
    if prompt.strip() == "请只回复OK":
        content = "OK"
    elif re.match(r"第\d+名/近", prompt):
        content = answer_position(prompt)
    elif re.match(r"号码\d+/\d+期", prompt):
        content = answer_number(prompt)
    elif "任务:本地已选定方案映射" in prompt or "任务:方案竞技场" in prompt:
        content = answer_rank(prompt)
    else:
        return reply_json({"error": {"message": "unsupported prompt", "type": "invalid_request_error"}}, 400)
    return reply_json({"id": "chatcmpl-" + hashlib.sha1(prompt.encode("utf-8")).hexdigest()[:12],
                       "object": "chat.completion", "model": body.get("model", ""),
                       "choices": [{"index": 0, "message": {"role": "assistant", "content": content},
                                    "finish_reason": "stop"}],
                       "usage": {"prompt_tokens": len(prompt), "completion_tokens": len(content),
                                 "total_tokens": len(prompt) + len(content)}})
