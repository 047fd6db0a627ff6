#!/usr/bin/env python3
"""Stand-in for the patch and info server (selnovio.example), which can't be had here.

Usage: servidor.py PORT FOLDER. Listens on 127.0.0.1:PORT as the HTTP proxy the launcher reaches
through http_proxy. Serves FOLDER's files under /parche/ (Ajustes.UrlsBase) and FOLDER's
launcher-info.json at /api/launcher-info (Ajustes.UrlsInfo); anything else is 404, and CONNECT
(the https tries) is refused, so the code's http fallbacks are used.
"""
import http.server, os, sys, urllib.parse

PORT, CARPETA = int(sys.argv[1]), os.path.abspath(sys.argv[2])


class Manejador(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        ruta = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        if ruta == "/api/launcher-info":
            archivo = os.path.join(CARPETA, "launcher-info.json")
        elif ruta.startswith("/parche/"):
            archivo = os.path.abspath(os.path.join(CARPETA, ruta[len("/parche/"):]))
            if not archivo.startswith(CARPETA + os.sep):
                archivo = ""
        else:
            archivo = ""
        if not os.path.isfile(archivo):
            self.send_error(404)
            return
        with open(archivo, "rb") as f:
            datos = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def do_CONNECT(self):
        self.send_error(403, "CONNECT refused")


http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Manejador).serve_forever()
