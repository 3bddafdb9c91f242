"""Stand-in for the update server that AppUpdater reads: the web manifest (update_manifest_url), the
password-protected share link (update_share_url + update_password, a 蓝奏云-style file list) and the file download.

What is offered is set by files in the state dir (--state of server.py):
  update/version.txt         the version offered (default 3.0.49, the program's own version: nothing newer)
  update/hmjc.exe            the file offered (default: this repository's built bin/hmjc.exe)
  update/share_password.txt  the share link's password (default empty)
Routes:
  GET /update/manifest.json, /update/manifest-b.json (client-B channel)
      {"version":..,"url":"http://<host>/update/hmjc.exe","size":..,"sha256":..}, size and hash of the file
  GET|POST /update/share  (pwd=<password> in the form body or the query)
      {"zt":1,"info":"sucess","text":[{"name_all":"hmjc_<version>.exe","size":..,"url":..}]}
      or {"zt":0,"info":"密码不正确"} when the password does not match
  GET /update/hmjc.exe    the file (404 when there is none)
"""
import hashlib
import os
from urllib.parse import parse_qs

import server

REPO_EXE = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "bin", "hmjc.exe")


def _setting(req, name, default):
    try:
        with open(os.path.join(req.state_dir, "update", name), encoding="utf-8") as f:
            return f.read().strip()
    except OSError:
        return default


def _offered_file(req):
    path = os.path.join(req.state_dir, "update", "hmjc.exe")
    path = path if os.path.isfile(path) else REPO_EXE
    try:
        with open(path, "rb") as f:
            return f.read()
    except OSError:
        return None


def handle(req):
    if not req.path.startswith("/update/"):
        return None
    version = _setting(req, "version.txt", "3.0.49")
    file_url = "http://%s/update/hmjc.exe" % req.headers.get("Host", "127.0.0.1")
    if req.path in ("/update/manifest.json", "/update/manifest-b.json"):
        data = _offered_file(req) or b""
        return server.reply_json({"version": version, "url": file_url, "size": len(data),
                                  "sha256": hashlib.sha256(data).hexdigest()})
    if req.path == "/update/share":
        form = parse_qs(req.text())
        given = (form.get("pwd") or [req.arg("pwd")])[0]
        if given != _setting(req, "share_password.txt", ""):
            return server.reply_json({"zt": 0, "info": "密码不正确"})
        data = _offered_file(req) or b""
        return server.reply_json({"zt": 1, "info": "sucess", "text": [
            {"name_all": "hmjc_%s.exe" % version, "size": len(data), "url": file_url}]})
    if req.path == "/update/hmjc.exe":
        data = _offered_file(req)
        if data is None:
            return server.reply_json({"detail": "no file offered"}, 404)
        return server.reply_text(data, content_type="application/octet-stream")
    return None
