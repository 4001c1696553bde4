#!/usr/bin/env python3
"""SUSTITUTO (stand-in) del servicio de licencias del fabricante de BelriNor.

Siempre rechaza: no concede ninguna licencia (el launcher queda en su versión gratuita).
"""
import argparse, json
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler


class H(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        body = json.dumps({"ok": False, "motivo": "licencia_invalida"}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8490)
    ThreadingHTTPServer(("127.0.0.1", ap.parse_args().port), H).serve_forever()
