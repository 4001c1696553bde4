#!/usr/bin/env python3
"""SUSTITUTO (stand-in) de la web del servidor de MU Online, para probar BelriNor en esta máquina.

Sirve la carpeta de un sitio por HTTP y HTTPS en localhost:
  - archivos tal cual (imágenes, noticias...); en los .json, {web} y {webs} pasan a ser
    http://localhost:PUERTO/ y https://localhost:PUERTO_TLS/
  - manifest.json, hecho al arrancar con los archivos de client/ (ruta, MD5, tamaño) y parche.json
  - eventos.json con los segundos que faltan calculados a partir de su horario
  - aviso.json (si no existe: 404, sin aviso)
  - ixveriaer.php?action=server|char&name=|info, desde conector/*.json
  - POST .../login (API de cuentas) desde cuentas.json: 401 con contraseña mala
  - POST /estadisticas: lo guarda en estadisticas.log
"""
import argparse, hashlib, json, os, ssl, threading, time, urllib.parse
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler

A = None
MANIFEST = b""


def manifest(site):
    info = json.load(open(os.path.join(site, "parche.json"), encoding="utf-8"))
    fijos = set(info.get("soloSiFalta", []))
    base = os.path.join(site, "client")
    files = []
    for d, _, names in os.walk(base):
        for n in sorted(names):
            full = os.path.join(d, n)
            rel = os.path.relpath(full, base).replace(os.sep, "/")
            data = open(full, "rb").read()
            files.append({"p": rel, "h": hashlib.md5(data).hexdigest(), "s": len(data), "u": 0 if rel in fijos else 1})
    m = {"version": info["version"], "files": files, "notes": info.get("notes", [])}
    if info.get("pre"):
        m["pre"] = info["pre"]
    return json.dumps(m).encode()


def eventos(site):
    # horario: {id: {event, cada (s), desde (s tras la medianoche UTC), opentime, duration}}
    out, now = {}, time.time()
    for k, e in json.load(open(os.path.join(site, "eventos.json"), encoding="utf-8")).items():
        cada = e["cada"]
        left = (e.get("desde", 0) - now) % cada
        out[k] = {"event": e["event"], "opentime": e.get("opentime", 0), "duration": e.get("duration", 0),
                  "offset": cada, "timeleft": int(left)}
    return json.dumps(out).encode()


class H(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def send(self, code, body, ctype="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def file(self, rel):
        p = os.path.normpath(os.path.join(A.site, rel))
        if not p.startswith(os.path.abspath(A.site)) or not os.path.isfile(p):
            return None
        return open(p, "rb").read()

    def do_GET(self):
        u = urllib.parse.urlparse(self.path)
        path = urllib.parse.unquote(u.path).lstrip("/")
        q = urllib.parse.parse_qs(u.query)
        if path == "manifest.json":
            return self.send(200, MANIFEST)
        if path == "eventos.json":
            return self.send(200, eventos(A.site))
        if path.endswith("ixveriaer.php"):
            return self.conector(q.get("action", [""])[0], q.get("name", [""])[0])
        data = self.file(path)
        if data is None:
            return self.send(404, b'{"error":"no existe"}')
        if path.endswith(".json"):
            data = data.replace(b"{web}", b"http://localhost:%d/" % A.port).replace(b"{webs}", b"https://localhost:%d/" % A.tls_port)
            return self.send(200, data)
        self.send(200, data, "application/octet-stream")

    def conector(self, action, name):
        if action == "server":
            d = json.loads(self.file("conector/server.json") or b"{}")
            d.setdefault("time", time.strftime("%H:%M"))
            return self.send(200, json.dumps(d).encode())
        if action == "info":
            return self.send(200, self.file("conector/info.json") or b'{"connector":3}')
        if action == "char":
            todos = json.loads(self.file("conector/personajes.json") or b"[]")
            for c in todos:
                if c["name"].lower() == name.lower():
                    return self.send(200, json.dumps(c).encode())
            return self.send(404, b'{"error":"no existe"}')
        self.send(400, b'{"error":"accion"}')

    def do_POST(self):
        path = urllib.parse.urlparse(self.path).path
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if path.endswith("/login"):
            try:
                req = json.loads(body)
            except ValueError:
                return self.send(400, b'{"error":"json"}')
            for c in json.loads(self.file("cuentas.json") or b"[]"):
                if c["user"] == req.get("user") and c["pass"] == req.get("pass"):
                    return self.send(200, json.dumps({"characters": c.get("characters", [])}).encode())
            return self.send(401, b'{"error":"credenciales"}')
        if path == "/estadisticas":
            with open(os.path.join(A.site, "estadisticas.log"), "ab") as f:
                f.write(body + b"\n")
            return self.send(200, b'{"ok":true}')
        self.send(404, b'{"error":"no existe"}')


def main():
    global A, MANIFEST
    ap = argparse.ArgumentParser()
    ap.add_argument("--site", required=True)
    ap.add_argument("--port", type=int, default=8480)
    ap.add_argument("--tls-port", type=int, default=8443)
    ap.add_argument("--cert")
    ap.add_argument("--key")
    A = ap.parse_args()
    A.site = os.path.abspath(A.site)
    MANIFEST = manifest(A.site)
    servers = [ThreadingHTTPServer(("127.0.0.1", A.port), H)]
    if A.cert:
        s = ThreadingHTTPServer(("127.0.0.1", A.tls_port), H)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(A.cert, A.key)
        s.socket = ctx.wrap_socket(s.socket, server_side=True)
        servers.append(s)
    for s in servers[1:]:
        threading.Thread(target=s.serve_forever, daemon=True).start()
    print("web lista en", A.port, A.tls_port if A.cert else "-", flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
