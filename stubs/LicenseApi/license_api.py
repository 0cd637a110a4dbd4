#!/usr/bin/env python3
# Stand-in for the licence/account API worker (LicenseConfig.ApiBaseUrl, reached with SOLRITRA_LICENSE_API)
# and for the content the App reads from it (/promo, /scripts-config, /support) plus the free-scripts site
# files (/scripts.json, /packs/*.zip) that FreeScriptsService fetches. Listens on 127.0.0.1 only.
# It ALWAYS refuses: every key (activate/validate/deactivate) and every sign-in (/auth/*, /app/*).
# Content is served from the files under files/. Each request is logged to stderr.
# Usage: python3 license_api.py [--port N]   (default 8787; 0 = any free port; prints "listening PORT")
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FILES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "files")
REFUSALS = {
    "/activate": (403, "invalid"), "/validate": (403, "invalid"), "/deactivate": (404, "not_found"),
    "/auth/request-code": (404, "unknown_email"), "/auth/signup": (403, "signup_closed"),
    "/auth/login": (401, "invalid_credentials"), "/auth/verify": (401, "invalid_code"),
    "/app/session": (401, "unauthorized"), "/app/signout": (401, "unauthorized"),
}
CONTENT = {"/promo": "promo.json", "/scripts-config": "scripts-config.json", "/support": "support.json",
           "/scripts.json": "scripts.json"}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, ctype="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        code, error = REFUSALS.get(self.path, (404, "not_found"))
        self.reply(code, {"ok": False, "error": error})

    def do_GET(self):
        path = self.path.split("?")[0]
        name = CONTENT.get(path) or (path[1:] if path.startswith("/packs/") and ".." not in path else None)
        file = os.path.join(FILES, name) if name else None
        if not file or not os.path.isfile(file):
            return self.reply(404, {"ok": False, "error": "not_found"})
        with open(file, "rb") as f:
            self.reply(200, f.read(), "application/zip" if file.endswith(".zip") else "application/json")

    def log_message(self, fmt, *args):
        sys.stderr.write("license-api %s\n" % (fmt % args))


if __name__ == "__main__":
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 8787
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("listening %d" % server.server_address[1], flush=True)
    server.serve_forever()
