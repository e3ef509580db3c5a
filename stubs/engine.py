#!/usr/bin/env python3
# Stand-in for the external network engine, which this project does not contain, so that
# ProtectionEngine can be tested on machines without it. With an argument --port=N it serves
# HTTP on 127.0.0.1:N until it is ended; without one it rejects the strategy and exits at once.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.send_response(200)
        self.end_headers()

    def log_message(self, *args):
        pass


ports = [arg.split("=", 1)[1] for arg in sys.argv[1:] if arg.startswith("--port=")]
if not ports:
    sys.exit(2)
HTTPServer(("127.0.0.1", int(ports[0])), Handler).serve_forever()
