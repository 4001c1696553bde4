#!/usr/bin/env python3
"""SUSTITUTO (stand-in) del servidor de protección CalreVo (TCP, una línea JSON por petición).

Comprueba la licencia del servidor del juego con el servicio de licencias; como el sustituto
de licencias siempre rechaza, responde a "inicio" con licencia_invalida y no abre sesiones.
"""
import argparse, json, socketserver, urllib.request

A = None


def licencia_ok(lic):
    try:
        rq = urllib.request.Request(A.licencias, json.dumps({"key": lic or "", "host": "calrevo"}).encode(),
                                    {"Content-Type": "application/json"})
        return json.loads(urllib.request.urlopen(rq, timeout=5).read()).get("ok") is True
    except Exception:
        return False


class H(socketserver.StreamRequestHandler):
    def handle(self):
        for line in self.rfile:
            try:
                msg = json.loads(line)
            except ValueError:
                msg = {}
            if msg.get("op") == "inicio" and not licencia_ok(msg.get("lic")):
                r = {"ok": False, "motivo": "licencia_invalida"}
            else:
                r = {"ok": False, "motivo": "sin_sesion"}
            self.wfile.write((json.dumps(r) + "\n").encode())


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8500)
    ap.add_argument("--licencias", default="http://localhost:8490/licencia")
    A = ap.parse_args()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(("127.0.0.1", A.port), H).serve_forever()
