#!/usr/bin/env python3
"""Stand-in for the licence server (the hosted REST backend's rpc functions).

It always refuses: every POST to /rest/v1/rpc/<function> gets {"ok": false, "message": ...},
and each call is printed. No key, setting or call makes a licence check pass.

Usage: python3 stubs/license_server.py <port>   (binds 127.0.0.1)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REFUSAL = json.dumps({"ok": False, "message": "Сервер лицензии отклонил запрос."},
                     ensure_ascii=False).encode("utf-8")


class RefusingHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8", "replace")
        print(f"rpc {self.path.rsplit('/', 1)[-1]}: {body}", flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), RefusingHandler).serve_forever()
