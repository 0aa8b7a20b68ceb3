#!/usr/bin/env python3
# A stand-in for the local voice service, not the real one: it serves only the routes the tray
# calls, on 127.0.0.1:17880. Its model "download" and updates only pass time; no voice is spoken.
import argparse
import json
import threading
import time
from http.server import BaseHTTPRequestHandler, HTTPServer

STEP = 6  # seconds the model download, and each step of an update, takes

parser = argparse.ArgumentParser()
parser.add_argument("--version", default="1.0.0")
parser.add_argument("--offer", help="a version to offer as an update")
parser.add_argument("--fail", action="store_true", help="end the model download in failure")
args = parser.parse_args()
started = time.time()
version, offer, installing = args.version, args.offer, None


def settle():
    global version, offer, installing
    if installing is not None and time.time() - installing >= 2 * STEP:
        version, offer, installing = offer, None, None


def status():
    if time.time() - started < STEP:
        return "downloading"
    return "failed" if args.fail else "ready"


def update():
    if installing is None:
        state = "idle"
    else:
        state = "downloading" if time.time() - installing < STEP else "installing"
    reply = {"state": state}
    if offer:
        reply["available"] = offer
    return reply


class Handler(BaseHTTPRequestHandler):
    def reply(self, body, kind="application/json"):
        data = (body if isinstance(body, str) else json.dumps(body, separators=(",", ":"))).encode()
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        settle()
        if self.path == "/status":
            self.reply({"status": status()})
        elif self.path == "/health":
            self.reply({"status": "ok", "version": version})
        elif self.path == "/update":
            self.reply(update())
        elif self.path == "/":
            self.reply("<html><body><h1>Voice service (stand-in)</h1><p>Status: %s</p><p>Version: %s</p>"
                       "</body></html>" % (status(), version), "text/html")
        else:
            self.send_error(404)

    def do_POST(self):
        global installing
        settle()
        if self.path == "/update/install":
            if offer and installing is None:
                installing = time.time()
            self.reply({})
        elif self.path == "/quit":
            self.reply({})
            threading.Thread(target=server.shutdown).start()
        else:
            self.send_error(404)


server = HTTPServer(("127.0.0.1", 17880), Handler)
server.serve_forever()
