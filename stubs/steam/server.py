#!/usr/bin/env python3
# Stand-in for the Steam servers that Services calls, which can't be reached here: the store's
# app search (/api/storesearch/?term=..., answered from apps.json beside this file by matching the
# term in the names) and Valve's steamcmd.zip (holding the SteamCMD stand-in as steamcmd.exe). It
# serves http://127.0.0.1:PORT/ (PORT from the first argument, 8751 by default); this machine's
# app config points Services there. SteamOnline probes the search.
import io, json, os, sys, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

here = os.path.dirname(os.path.abspath(__file__))


class Steam(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/api/storesearch/":
            term = parse_qs(url.query).get("term", [""])[0].strip().lower()
            with open(os.path.join(here, "apps.json"), encoding="utf-8") as f:
                apps = json.load(f)
            items = [{"type": "app", "id": a["id"], "name": a["name"]} for a in apps if term and term in a["name"].lower()]
            self.answer(json.dumps({"total": len(items), "items": items}).encode(), "application/json")
        elif url.path == "/client/installer/steamcmd.zip":
            data = io.BytesIO()
            with zipfile.ZipFile(data, "w") as z:
                z.write(os.path.join(here, "..", "steamcmd", "steamcmd.exe"), "steamcmd.exe")
            self.answer(data.getvalue(), "application/zip")
        else:
            self.send_error(404)

    def answer(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8751), Steam).serve_forever()
