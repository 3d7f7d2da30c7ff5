#!/usr/bin/env python3
"""A stand-in for the video library service, for running and testing the client on this machine.

It serves the service contract of the client (see README.md) from library.json on 127.0.0.1:
user_details, video, media/<id> and log_events. It checks the e-mail and password of every call,
issues a token for each video address it gives out, makes each resource's media bytes from its id,
and appends the event logs it is sent to an events file.

    python3 stubs/api_server.py PORT [--library FILE] [--events FILE]
"""
import argparse
import hashlib
import json
import os
import secrets
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))


def media_bytes(resource_id):
    """The media of a resource: 4 KB made from its id, the same on every request."""
    return b"".join(hashlib.sha256(("%s:%d" % (resource_id, i)).encode()).digest() for i in range(128))


class Service:
    def __init__(self, library_file, events_file):
        with open(library_file, encoding="utf-8") as f:
            self.accounts = json.load(f)["accounts"]
        self.events_file = events_file
        self.tokens = {}
        self.lock = threading.Lock()

    def account(self, form):
        for account in self.accounts:
            if account["email"] == form.get("email") and account["password"] == form.get("password"):
                return account
        return None

    def resource(self, account, resource_id):
        for product in account["products"]:
            for resource in product["resources"]:
                if str(resource["resourceId"]) == resource_id:
                    return product, resource
        return None, None

    def issue_token(self, resource_id):
        token = secrets.token_hex(16)
        with self.lock:
            self.tokens[token] = resource_id
        return token

    def record_events(self, account, events):
        with self.lock, open(self.events_file, "a", encoding="utf-8") as f:
            f.write(json.dumps({"email": account["email"], "log": events}) + "\n")


class Handler(BaseHTTPRequestHandler):
    service = None

    def answer(self, status, body=b"", content_type="application/json"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        call = urlparse(self.path).path.strip("/")
        length = int(self.headers.get("Content-Length") or 0)
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True).items()}
        account = self.service.account(form)
        if call not in ("user_details", "video", "log_events"):
            return self.answer(404)
        if account is None:
            return self.answer(401, {"error": "unknown e-mail or password"})

        if call == "user_details":
            return self.answer(200, {k: account[k] for k in ("user", "config", "products")})

        if call == "video":
            resource_id = form.get("resource_id", "")
            product, resource = self.service.resource(account, resource_id)
            if resource is None:
                return self.answer(404, {"error": "no such resource"})
            base = "http://%s/media/%s?token=" % (self.headers.get("Host"), resource_id)
            return self.answer(200, {
                "video_id": resource["resourceId"],
                "product_name": product["title"],
                "title": resource["title"],
                "url": base + self.service.issue_token(resource_id),
                "download_url": base + self.service.issue_token(resource_id),
            })

        try:
            log = json.loads(form.get("events", ""))
        except ValueError:
            return self.answer(400, {"error": "events is not JSON"})
        self.service.record_events(account, log)
        print("log_events: %d events from %s" % (len(log.get("events") or []), account["email"]), flush=True)
        return self.answer(200, {"status": "ok"})

    def do_GET(self):
        url = urlparse(self.path)
        parts = url.path.strip("/").split("/")
        if len(parts) != 2 or parts[0] != "media":
            return self.answer(404)
        token = parse_qs(url.query).get("token", [""])[0]
        if self.service.tokens.get(token) != parts[1]:
            return self.answer(403, {"error": "unknown token"})
        return self.answer(200, media_bytes(parts[1]), "application/octet-stream")


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the video library service.")
    parser.add_argument("port", type=int)
    parser.add_argument("--library", default=os.path.join(HERE, "library.json"))
    parser.add_argument("--events", default=os.path.join(HERE, "events.jsonl"))
    args = parser.parse_args()
    Handler.service = Service(args.library, args.events)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("serving on http://127.0.0.1:%d/" % args.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
