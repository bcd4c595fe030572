#!/usr/bin/env python3
# Stand-in for the licence API that SqueezeLicense.LicenseManager calls (form posts to
# /v1/licenses/activate, /deactivate and /validate). It always refuses, with an error body of the
# shape the class parses. Usage: license_api_stub.py [port]; point LICENSE_API_URL at it.
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

REFUSALS = {
    "/v1/licenses/activate": {"activated": False},
    "/v1/licenses/deactivate": {"deactivated": False},
    "/v1/licenses/validate": {"valid": False},
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        body = REFUSALS.get(self.path)
        if body is None:
            status, body = 404, {"error": "Not found."}
        elif not form.get("license_key"):
            status, body = 400, dict(body, error="The license key field is required.")
        else:
            status, body = 404, dict(body, error="license_key not found.")
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 1899
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
