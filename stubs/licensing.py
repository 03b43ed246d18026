#!/usr/bin/env python3
"""Stand-in for ScreenInk's licensing server, serving POST /complete over HTTPS on this machine.
It never grants access: a well-formed trial request (T|<64 hex digits>|-) gets "EXPIRED", any
other body gets "INVALID". Each request is logged to standard error.
Usage: licensing.py CERT KEY [PORT]"""
import http.server, re, ssl, sys

TRIAL = re.compile(r"T\|[0-9a-f]{64}\|-")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("ascii", "replace")
        reply = b"EXPIRED" if self.path == "/complete" and TRIAL.fullmatch(body) else b"INVALID"
        self.log_message("%s %s -> %s", self.path, body, reply.decode())
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[3]) if len(sys.argv) > 3 else 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("licensing stand-in listening", flush=True)
    server.serve_forever()
