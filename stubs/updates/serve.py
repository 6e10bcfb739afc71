#!/usr/bin/env python3
# Stand-in for a publisher's HTTPS update source, which can't be reached here: a static file
# server for the folder given first, on https://127.0.0.1:PORT/ (PORT second, 8752 by default),
# with the certificate that ./trust made for this run and had Mono trust.
import os, ssl, sys
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

here = os.path.dirname(os.path.abspath(__file__))


class Quiet(SimpleHTTPRequestHandler):
    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 8752), partial(Quiet, directory=sys.argv[1]))
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, ".run", "cert.pem"), os.path.join(here, ".run", "key.pem"))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
