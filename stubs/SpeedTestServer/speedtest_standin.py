#!/usr/bin/env python3
"""Stand-in for the speed-test server that SpeedTest (Core/Network/SpeedTest.cs) measures against. Listens on
127.0.0.1 at the port of SOLRITRA_NET_LOCAL (ip:port), or argv[1] as ip:port, with HTTP/1.1 keep-alive:
  GET  /meta              JSON about this connection: clientIp (the caller's address), asOrganization, city, country, colo.city
  GET  /__down?bytes=N    N random bytes
  POST /__up              reads the whole body, answers with the byte count
Start: SOLRITRA_NET_LOCAL=127.0.0.1:18053 python3 stubs/SpeedTestServer/speedtest_standin.py"""
import json, os, socket, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

host, port = (sys.argv[1] if len(sys.argv) > 1 else os.environ.get("SOLRITRA_NET_LOCAL", "127.0.0.1:18053")).rsplit(":", 1)
BLOCK = os.urandom(64 * 1024)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, body, kind="application/octet-stream", length=None):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body) if length is None else length))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        return body

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/meta":
            meta = {"clientIp": self.client_address[0], "asOrganization": "LOOPBACK LOCAL", "city": socket.gethostname(),
                    "country": "", "colo": {"city": socket.gethostname()}}
            self.wfile.write(self.reply(json.dumps(meta).encode(), "application/json"))
        elif url.path == "/__down":
            left = int(parse_qs(url.query).get("bytes", ["0"])[0])
            self.reply(b"", length=left)
            while left > 0:
                n = min(left, len(BLOCK))
                self.wfile.write(BLOCK[:n])
                left -= n
        else:
            self.send_error(404)

    def do_POST(self):
        if urlparse(self.path).path != "/__up":
            self.send_error(404)
            return
        left = int(self.headers.get("Content-Length", "0"))
        total = left
        while left > 0:
            chunk = self.rfile.read(min(left, 1 << 16))
            if not chunk:
                break
            left -= len(chunk)
        self.wfile.write(self.reply(str(total - left).encode(), "text/plain"))

    def log_message(self, *args):
        pass


ThreadingHTTPServer.daemon_threads = True
ThreadingHTTPServer.handle_error = lambda self, request, address: None  # the test drops transfers when a phase ends
print(f"speed-test stand-in on http://{host}:{port}", flush=True)
ThreadingHTTPServer((host, int(port)), Handler).serve_forever()
