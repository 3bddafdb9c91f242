#!/usr/bin/env python3
"""Stand-in servers for 号码监测 (LotteryMonitor).

One small HTTP server on 127.0.0.1 that stands in for every outside server the program talks to,
because none of them can be reached here. Each module says at its top what it stands in for:
  draws.py    the draw site and the api68 backup draw API
  backend.py  the product's own backend (licence, usage events, sign-in, cloud sync, deduction schemes, draw report)
  ai.py       the OpenAI-style chat-completion service
  update.py   the update server (web manifest, share link, file download)

Start: python3 stubs/server.py [--port 18080] [--state DIR]
State (accounts, uploads, usage log) is kept under --state (default stubs/state/).
"""
import argparse
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))

MODULES = []


class Request:
    def __init__(self, method, path, query, headers, body, state_dir):
        self.method = method
        self.path = path
        self.query = query
        self.headers = headers
        self.body = body
        self.state_dir = state_dir

    def arg(self, name, default=""):
        values = self.query.get(name)
        return values[0] if values else default

    def text(self):
        return self.body.decode("utf-8", "replace")

    def json(self):
        try:
            return json.loads(self.text() or "null")
        except ValueError:
            return None


def reply_json(obj, status=200):
    """Compact JSON with raw UTF-8, as the client's regex parsing needs."""
    return status, "application/json; charset=utf-8", json.dumps(obj, ensure_ascii=False, separators=(",", ":")).encode("utf-8")


def reply_text(text, status=200, content_type="text/plain; charset=utf-8"):
    return status, content_type, text.encode("utf-8") if isinstance(text, str) else text


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    state_dir = "."

    def _serve(self):
        parts = urlsplit(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length > 0 else b""
        req = Request(self.command, parts.path, parse_qs(parts.query), self.headers, body, self.state_dir)
        result = None
        for module in MODULES:
            try:
                result = module.handle(req)
            except Exception as ex:  # a stand-in bug must not kill the server
                result = reply_json({"detail": "stub error: %s" % ex}, 500)
            if result is not None:
                break
        if result is None:
            result = reply_json({"detail": "Not Found"}, 404)
        status, content_type, data = result
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = _serve

    def log_message(self, fmt, *args):
        if os.environ.get("STUB_VERBOSE"):
            sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))


def load_modules():
    import importlib
    for name in ("draws", "backend", "ai", "update"):
        MODULES.append(importlib.import_module(name))


def main():
    parser = argparse.ArgumentParser(description="号码监测 stand-in servers")
    parser.add_argument("--port", type=int, default=int(os.environ.get("STUB_PORT", "18080")))
    parser.add_argument("--state", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "state"))
    args = parser.parse_args()
    os.makedirs(args.state, exist_ok=True)
    Handler.state_dir = args.state
    load_modules()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("stand-ins on http://127.0.0.1:%d (state %s)" % (args.port, args.state), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
