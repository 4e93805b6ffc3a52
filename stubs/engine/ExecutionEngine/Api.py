"""The engine's HTTP API on 127.0.0.1:<ApiPort>, in the web app's envelope (EngineConnection): requests
are AES-256-GCM sealed with SHA-256("Ixvotix engine API|" + ApiKey) as {"nonce", "data"}; JSON answers
come back the same way, pictures as nonce + cipher + tag with the content type line ahead of the bytes."""
import base64
import hashlib
import json
import mimetypes
import os
import threading
import time
import traceback
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from cryptography.exceptions import InvalidTag
from cryptography.hazmat.primitives.ciphers.aead import AESGCM

from . import Database, Work

REQUEST, ANSWER, PICTURE = b"Ixvotix storage test v1", b"Ixvotix answer v1", b"Ixvotix picture v1"
DISPLAYABLE = ("image/jpeg", "image/png", "image/gif", "image/webp", "image/bmp")
SKEW = 300  # seconds a request's timestamp may be off


def cipher(key):
    return AESGCM(hashlib.sha256(("Ixvotix engine API|" + key).encode()).digest())


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        route = {"/execution-requests/check": self.check, "/sources/count": self.count, "/storage/test": self.test,
                 "/media/original": self.original, "/media/range": self.range}.get(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if route is None:
            return self.reply(404)
        try:
            envelope = json.loads(body)
            plain = json.loads(cipher(self.server.engine.key).decrypt(
                base64.b64decode(envelope["nonce"]), base64.b64decode(envelope["data"]), REQUEST))
            if abs(time.time() - float(plain["timestamp"])) > SKEW:
                raise ValueError("stale request")
        except (ValueError, KeyError, TypeError, InvalidTag):
            return self.reply(401)
        try:
            route(plain)
        except Exception:
            traceback.print_exc()
            self.reply(500)

    def reply(self, status, body=b"", kind=None, headers=None):
        self.send_response(status)
        for name, value in dict(headers or {}, **({"Content-Type": kind} if kind else {})).items():
            self.send_header(name, str(value))
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer(self, value):
        nonce = os.urandom(12)
        data = cipher(self.server.engine.key).encrypt(nonce, json.dumps(value).encode(), ANSWER)
        self.reply(200, json.dumps({"nonce": base64.b64encode(nonce).decode(), "data": base64.b64encode(data).decode()}).encode(),
                   "application/json")

    def picture(self, kind, content, headers=None):
        nonce = os.urandom(12)
        self.reply(200, nonce + cipher(self.server.engine.key).encrypt(nonce, kind.encode() + b"\n" + content, PICTURE),
                   "application/octet-stream", headers)

    def database(self, tenant):
        """A connection for a request of the tenant, or None (403 sent) when the engine serves another one."""
        if self.server.engine.tenant not in (None, tenant):
            self.reply(403)
            return None
        return Database.connect(self.server.engine.database)

    def check(self, plain):
        self.server.engine.wake.set()
        self.reply(204)

    def count(self, plain):
        db = self.database(int(plain["tenantId"]))
        if db:
            with db:
                self.answer({"ok": True, "code": "Ok", "sources": Work.count(db, int(plain["tenantId"]))})

    def test(self, plain):
        self.answer(Work.test(plain["storage"]))

    def media(self, plain):
        """The file of the request's media item, or None with 403/404 sent."""
        db = self.database(int(plain["tenantId"]))
        if not db:
            return None
        with db:
            path, code = Work.locate(db, int(plain["tenantId"]), int(plain["mediaItemId"]))
        if path is None:
            self.reply(403 if code == "Forbidden" else 404)
        return path

    def original(self, plain):
        path = self.media(plain)
        if path:
            kind = mimetypes.guess_type(path)[0] or "application/octet-stream"
            if plain.get("size") or plain.get("display") and kind not in DISPLAYABLE:
                self.picture("image/jpeg", Work.jpeg(path, plain.get("size")))
            else:
                with open(path, "rb") as file:
                    self.picture(kind, file.read())

    def range(self, plain):
        path = self.media(plain)
        if path:
            with open(path, "rb") as file:
                total = os.fstat(file.fileno()).st_size
                offset = min(max(0, int(plain["start"])), total)
                file.seek(offset)
                content = file.read(max(0, int(plain["length"])))
            self.picture(mimetypes.guess_type(path)[0] or "application/octet-stream", content,
                         {"X-Ixvotix-Total": total, "X-Ixvotix-Offset": offset})


def serve(engine, port):
    """Starts the API in a thread of its own; gives the server (shutdown() stops it)."""
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads, server.engine = True, engine
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server
