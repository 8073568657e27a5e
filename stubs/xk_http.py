"""Stands in for the hub's servers on 127.0.0.1: the OTA server (the firmware manifest and its
files), the update feed (files such as tools/catalog.json) and the PM server that records each
device's software version.

python3 stubs/xk_http.py --root <folder> [--port 0] [--authorization "<header>"]
Prints its base URL as the first line. GET serves any file under root. PM:
GET /{collection}/info?MAC=<mac> and PATCH /{collection}/swVer with {"MAC", "swVer"}, both
checking the Authorization header; the device records live in <root>/pm-records.json as
{collection: {MAC: {"MAC", "swVer"}}}."""

import argparse
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

DEFAULT_AUTHORIZATION = "Basic dGVjaDpzdGFuZGlu"
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def reply(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        # HTTP/1.0 closes each connection; saying so keeps a client from reusing a closed socket
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def records_path(self):
        return os.path.join(self.server.root, "pm-records.json")

    def load_records(self):
        try:
            with open(self.records_path(), encoding="utf-8") as f:
                return json.load(f)
        except FileNotFoundError:
            return {}

    def authorized(self):
        if self.headers.get("Authorization") == self.server.authorization:
            return True
        self.reply(401, {"success": False, "message": "Unauthorized"})
        return False

    def do_GET(self):
        url = urlsplit(self.path)
        path = unquote(url.path).strip("/")
        if path.endswith("/info") or path == "info":
            if not self.authorized():
                return
            collection = path[:-len("info")].strip("/")
            mac = (parse_qs(url.query).get("MAC") or [""])[0].upper()
            with lock:
                record = self.load_records().get(collection, {}).get(mac)
            if record is None:
                self.reply(404, {"success": False, "message": "Device %s not found" % mac})
            else:
                self.reply(200, {"success": True, "data": record})
            return
        file_path = os.path.realpath(os.path.join(self.server.root, path))
        if not file_path.startswith(self.server.root + os.sep) or not os.path.isfile(file_path):
            self.reply(404, {"success": False, "message": "Not found"})
            return
        with open(file_path, "rb") as f:
            self.reply(200, f.read(), "application/octet-stream")

    def do_PATCH(self):
        path = unquote(urlsplit(self.path).path).strip("/")
        if not (path.endswith("/swVer") or path == "swVer"):
            self.reply(404, {"success": False, "message": "Not found"})
            return
        if not self.authorized():
            return
        collection = path[:-len("swVer")].strip("/")
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"null")
            mac, version = str(body["MAC"]).upper(), str(body["swVer"]).strip()
        except (ValueError, TypeError, KeyError):
            self.reply(400, {"success": False, "message": "MAC and swVer are required"})
            return
        with lock:
            records = self.load_records()
            record = records.get(collection, {}).get(mac)
            if record is None:
                self.reply(404, {"success": False, "message": "Device %s not found" % mac})
                return
            record["swVer"] = version
            with open(self.records_path(), "w", encoding="utf-8") as f:
                json.dump(records, f, indent=2)
        self.reply(200, {"success": True, "data": record})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--authorization", default=DEFAULT_AUTHORIZATION)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.root = os.path.realpath(args.root)
    server.authorization = args.authorization
    print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
