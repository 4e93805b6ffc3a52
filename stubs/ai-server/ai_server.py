#!/usr/bin/env python3
"""Stand-in AI server for Ixvotix: answers the routes AiClient calls, for every interface kind,
on one port: Ollama (POST /api/chat, POST /api/show, GET /api/tags), vLLM/llama.cpp
(OpenAI-compatible GET /v1/models, POST /v1/chat/completions) and Whisper
(POST /v1/audio/transcriptions). No model runs here: the answers are worked out from the request
with plain rules (word matching for texts, the mean colour for PNG pictures, and for JPEG ones where
Debian's python3-pil is there, as the engine's thumbnails are JPEG) in the JSON shapes
that AiPrompts asks for. An unknown model gets 404, a wrong API key 401.

    python3 stubs/ai-server/ai_server.py [--port 18434] [--models stand-in,other] [--key SECRET]
"""
import argparse
import base64
import email.parser
import json
import re
import struct
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STOP = {"is", "are", "a", "an", "the", "in", "on", "of", "photo", "picture", "visible", "does", "do",
        "someone", "any", "there", "ist", "sind", "ein", "eine", "im", "auf", "dem", "der", "die", "das",
        "zu", "sehen", "foto", "bild", "fotos", "bilder", "pictures", "photos", "with", "mit"}
COLOURS = {"red": ((200, 30, 30), "rot"), "green": ((30, 170, 30), "grün"), "blue": ((30, 30, 200), "blau"),
           "yellow": ((230, 220, 30), "gelb"), "white": ((245, 245, 245), "weiß"), "black": ((10, 10, 10), "schwarz")}


def words(text):
    return {w for w in re.findall(r"\w+", text.lower()) if w not in STOP}


def picture_colour(data):
    """Mean colour of a PNG picture, or else of a JPEG one."""
    return png_colour(data) if data.startswith(b"\x89PNG\r\n\x1a\n") else jpeg_colour(data)


def png_colour(data):
    """Mean colour of an 8-bit RGB/RGBA PNG, named by the nearest of COLOURS; None for other PNG kinds."""
    pos, idat, width, height, channels = 8, b"", 0, 0, 3
    while pos < len(data):
        length, kind = struct.unpack(">I4s", data[pos:pos + 8])
        chunk = data[pos + 8:pos + 8 + length]
        if kind == b"IHDR":
            width, height, depth, colour = struct.unpack(">IIBB", chunk[:10])
            if depth != 8 or colour not in (2, 6):
                return None
            channels = 3 if colour == 2 else 4
        elif kind == b"IDAT":
            idat += chunk
        pos += 12 + length
    raw, stride, previous, total = zlib.decompress(idat), width * channels, bytearray(width * channels), [0, 0, 0]
    for y in range(height):
        filter_type, line = raw[y * (stride + 1)], bytearray(raw[y * (stride + 1) + 1:(y + 1) * (stride + 1)])
        for i in range(stride):
            a = line[i - channels] if i >= channels else 0
            b = previous[i]
            c = previous[i - channels] if i >= channels else 0
            p = a + b - c
            predictor = [0, a, b, (a + b) // 2,
                         a if abs(p - a) <= abs(p - b) and abs(p - a) <= abs(p - c) else b if abs(p - b) <= abs(p - c) else c][filter_type]
            line[i] = (line[i] + predictor) & 0xFF
        for x in range(width):
            for k in range(3):
                total[k] += line[x * channels + k]
        previous = line
    return nearest([t / max(1, width * height) for t in total])


def jpeg_colour(data):
    """Mean colour of a JPEG through Pillow, if installed; None for other data."""
    try:
        import io
        from PIL import Image, ImageStat
        return nearest(ImageStat.Stat(Image.open(io.BytesIO(data)).convert("RGB")).mean)
    except Exception:
        return None


def nearest(mean):
    return min(COLOURS, key=lambda n: sum((m - r) ** 2 for m, r in zip(mean, COLOURS[n][0])))


def answer(fields, system, user, images):
    """The JSON object the prompt's schema asks for, built from the request."""
    if "match" in fields:
        colour = picture_colour(images[0]) if images else None
        asked = words(user)
        match = colour is not None and any(w.startswith((colour, COLOURS[colour][1])) for w in asked)
        return {"match": match, "reason": f"The picture is mostly {colour or 'unreadable'}.",
                "description": f"A mostly {colour or 'unknown'} picture."}
    if "question" in fields:
        text = user.strip()
        return {"description": text, "question": text, "check": f"Is {text} visible in the photo?"}
    if "equivalent" in fields:
        a = re.search(r"Question A: (.*)", user)
        b = re.search(r"Question B: (.*)", user)
        same = bool(a and b and words(a.group(1)) == words(b.group(1)))
        return {"counterexample": "" if same else "A photo where only one of them applies.", "equivalent": same}
    if "same" in fields:
        new = words(re.search(r"New check: (.*)", user).group(1))
        earlier = [(int(i), words(t)) for i, t in re.findall(r"^(\d+): (.*)$", user, re.M)]
        same = next((i for i, w in earlier if w == new), None)
        derive = "when_yes =" in system + user
        checks = [{"id": i, "when_yes": "yes" if w > new else "unknown", "when_no": "unknown"}
                  for i, w in earlier if derive and i != same]
        return {"same": same, "checks": checks}
    if "answers" in fields:
        check = re.search(r"Check: (.*)", user).group(1).strip()
        result = []
        for photo, body in re.findall(r"Photo (\d+):(.*?)(?=\nPhoto \d+:|\Z)", user, re.S):
            said, reason = "unknown", "Nothing stated."
            for line in body.splitlines():
                line = line.strip("- ").strip()
                if line.lower() in (check.lower() + " yes", check.lower() + " no"):
                    said, reason = line.rsplit(" ", 1)[1], "An earlier check says so."
                elif line.startswith("Description: ") and words(check) and words(check) <= words(line[13:]):
                    said, reason = "yes", "The description says so."
            result.append({"id": int(photo), "answer": said, "reason": reason})
        return {"answers": result}
    return {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def allowed(self, model=None):
        if self.server.key and self.headers.get("Authorization") != "Bearer " + self.server.key:
            self.reply(401, {"error": "invalid api key"})
            return False
        if model is not None and model not in self.server.models:
            self.reply(404, {"error": f"model '{model}' not found"})
            return False
        return True

    def do_GET(self):
        if not self.allowed():
            return
        if self.path == "/v1/models":
            self.reply(200, {"object": "list", "data": [{"id": m, "object": "model"} for m in self.server.models]})
        elif self.path == "/api/tags":
            self.reply(200, {"models": [{"name": m, "model": m} for m in self.server.models]})
        else:
            self.reply(404, {"error": "not found"})

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path == "/v1/audio/transcriptions":
            form = email.parser.BytesParser().parsebytes(
                b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + raw)
            parts = {p.get_param("name", header="content-disposition"): p.get_payload(decode=True)
                     for p in form.get_payload()}
            if self.allowed(parts.get("model", b"").decode()):
                audio = parts.get("file", b"")[44:]
                self.reply(200, {"text": "" if not audio.strip(b"\0") else f"({len(audio) / 32000:.1f} s audio)"})
            return
        request = json.loads(raw or b"{}")
        if not self.allowed(request.get("model")):
            return
        if self.path == "/api/show":
            self.reply(200, {"modelfile": "", "details": {"family": "stand-in"}})
            return
        if self.path not in ("/api/chat", "/v1/chat/completions"):
            self.reply(404, {"error": "not found"})
            return
        system, user, images = "", "", []
        for message in request.get("messages", []):
            content = message.get("content")
            if isinstance(content, list):
                for part in content:
                    if part.get("type") == "text":
                        content = part["text"]
                    elif part.get("type") == "image_url":
                        images.append(base64.b64decode(part["image_url"]["url"].split(",", 1)[1]))
            images += [base64.b64decode(i) for i in message.get("images", [])]
            if message["role"] == "system":
                system = content
            else:
                user = content if isinstance(content, str) else ""
        schema = request.get("format") if self.path == "/api/chat" else \
            (request.get("response_format") or {}).get("json_schema", {}).get("schema")
        fields = (schema or {}).get("properties", {}) if isinstance(schema, dict) else {}
        if fields:
            body = answer(fields, system, user, images)
            if "reasoning" in fields:
                body = {"reasoning": "Worked out by the stand-in's rules.", **body}
            text = json.dumps(body)
        else:
            text = user
        if self.path == "/api/chat":
            self.reply(200, {"model": request["model"], "message": {"role": "assistant", "content": text}, "done": True})
        else:
            self.reply(200, {"object": "chat.completion", "model": request["model"],
                             "choices": [{"index": 0, "message": {"role": "assistant", "content": text},
                                          "finish_reason": "stop"}]})

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18434)
    parser.add_argument("--models", default="stand-in")
    parser.add_argument("--key", default="")
    options = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    server.models, server.key = options.models.split(","), options.key
    print(f"AI stand-in on http://127.0.0.1:{options.port}", flush=True)
    server.serve_forever()
