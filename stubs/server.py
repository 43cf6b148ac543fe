#!/usr/bin/env python3
"""Stand-in for the launcher's HTTPS hosts: the download CDN and the sign-in service.

Listens on 127.0.0.1:443 (Python 3 standard library only). Host names reach it through
/etc/hosts and its certificate comes from stubs/setup.sh.

  GET  any path   serves <data>/<host>/<path> (Host header without port, query ignored):
                  200 with Content-Length, or 206 with Content-Range for a single
                  "bytes=a-b" or "bytes=a-" range, 416 for a range past the end, 404 when there
                  is no file. No Content-Encoding. Other Range forms are ignored (full 200).
  POST /api/ue/auth     {"mode":"register","password"}       -> {"uid","sessionToken"}
                        {"mode":"login","uid","password"}     -> {"uid","sessionToken"} or 401 {"error"}
  POST /api/ue/profile  {"mode":"load","sessionToken"}        -> {"profile":{"playerName"}} or 401 {"error"}

Accounts (salted password hashes, player names) and session tokens live in <data>/accounts.json.

Usage: server.py CERT KEY DATA
"""
import hashlib
import json
import os
import re
import secrets
import ssl
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

RANGE = re.compile(r"^bytes=(\d+)-(\d*)$")
HOST = re.compile(r"^[a-z0-9][a-z0-9.-]*$")


class Accounts:
    """The accounts file: {"accounts": {uid: {salt, hash, playerName}}, "sessions": {token: uid}}."""

    def __init__(self, path):
        self.path = path
        self.lock = threading.Lock()

    def _load(self):
        if not os.path.exists(self.path):
            return {"accounts": {}, "sessions": {}}
        with open(self.path, encoding="utf-8") as f:
            return json.load(f)

    def _save(self, data):
        temp = self.path + ".tmp"
        with open(temp, "w", encoding="utf-8") as f:
            json.dump(data, f, ensure_ascii=False, indent=1)
        os.replace(temp, self.path)

    @staticmethod
    def _hash(salt, password):
        return hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), bytes.fromhex(salt), 100000).hex()

    def register(self, password):
        with self.lock:
            data = self._load()
            uid = "%06d" % secrets.randbelow(1000000)
            while uid in data["accounts"]:
                uid = "%06d" % secrets.randbelow(1000000)
            salt = secrets.token_hex(16)
            data["accounts"][uid] = {"salt": salt, "hash": self._hash(salt, password), "playerName": "观测者" + uid}
            token = secrets.token_urlsafe(32)
            data["sessions"][token] = uid
            self._save(data)
            return uid, token

    def login(self, uid, password):
        """Returns a new session token, or None when the UID or password is wrong."""
        with self.lock:
            data = self._load()
            account = data["accounts"].get(uid)
            if account is None or not secrets.compare_digest(account["hash"], self._hash(account["salt"], password)):
                return None
            token = secrets.token_urlsafe(32)
            data["sessions"][token] = uid
            self._save(data)
            return token

    def player_name(self, token):
        """Returns the name for a known session token, or None."""
        with self.lock:
            data = self._load()
            uid = data["sessions"].get(token)
            return None if uid is None else data["accounts"][uid]["playerName"]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 120

    def setup(self):
        # The TLS handshake runs here, in the connection's own thread, not in the accept loop.
        self.request.settimeout(self.timeout)
        self.request.do_handshake()
        super().setup()

    def send_json(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_empty(self, status, headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_GET(self):
        host = (self.headers.get("Host") or "").rsplit(":", 1)[0].lower()
        path = unquote(urlsplit(self.path).path)
        parts = [p for p in path.split("/") if p]
        if not HOST.match(host) or any(p in (".", "..") or "\\" in p for p in parts):
            return self.send_empty(400)
        file = os.path.join(self.server.data, host, *parts)
        if not parts or not os.path.isfile(file):
            return self.send_empty(404)
        size = os.path.getsize(file)
        start, end, status = 0, size - 1, 200
        match = RANGE.match(self.headers.get("Range") or "")
        if match:
            start = int(match.group(1))
            if match.group(2):
                end = min(int(match.group(2)), size - 1)
            if start >= size or start > end:
                return self.send_empty(416, [("Content-Range", "bytes */%d" % size)])
            status = 206
        self.send_response(status)
        self.send_header("Content-Type", "application/json" if file.endswith(".json") else "application/octet-stream")
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        if status == 206:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        try:
            with open(file, "rb") as f:
                f.seek(start)
                left = end - start + 1
                while left > 0:
                    chunk = f.read(min(left, 1024 * 1024))
                    if not chunk:
                        break
                    self.wfile.write(chunk)
                    left -= len(chunk)
        except (BrokenPipeError, ConnectionResetError, ssl.SSLError, TimeoutError):
            # The launcher paused or cancelled the download; it resumes with a Range later.
            self.close_connection = True

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length).decode("utf-8"))
        except (ValueError, UnicodeDecodeError):
            body = None
        path = urlsplit(self.path).path
        if path not in ("/api/ue/auth", "/api/ue/profile"):
            return self.send_empty(404)
        if not isinstance(body, dict):
            return self.send_json(400, {"error": "请求格式无效。"})
        mode = body.get("mode")
        accounts = self.server.accounts
        if path == "/api/ue/auth" and mode == "register":
            password = body.get("password")
            if not isinstance(password, str) or len(password) < 6:
                return self.send_json(400, {"error": "密码至少需要 6 位。"})
            uid, token = accounts.register(password)
            return self.send_json(200, {"uid": uid, "sessionToken": token})
        if path == "/api/ue/auth" and mode == "login":
            uid, password = body.get("uid"), body.get("password")
            token = accounts.login(uid, password) if isinstance(uid, str) and isinstance(password, str) else None
            if token is None:
                return self.send_json(401, {"error": "观测者编号或密码错误。"})
            return self.send_json(200, {"uid": uid, "sessionToken": token})
        if path == "/api/ue/profile" and mode == "load":
            token = body.get("sessionToken")
            name = accounts.player_name(token) if isinstance(token, str) else None
            if name is None:
                return self.send_json(401, {"error": "登录已失效，请重新登录。"})
            return self.send_json(200, {"profile": {"playerName": name}})
        return self.send_json(400, {"error": "不支持的请求。"})


def main():
    if len(sys.argv) != 4:
        sys.exit("usage: server.py CERT KEY DATA")
    cert, key, data = sys.argv[1:]
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    server.daemon_threads = True
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.data = os.path.abspath(data)
    server.accounts = Accounts(os.path.join(server.data, "accounts.json"))
    print("serving %s on https://127.0.0.1:443" % server.data, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
