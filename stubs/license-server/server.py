#!/usr/bin/env python3
"""Stand-in for the CheckPrinter Pro licensing API, which can't be had.

It ALWAYS refuses: every activation, refresh and deactivation gets succeeded=false, state
InvalidLicense, code LICENSE_REFUSED and a message, and never an entitlement, so nothing it
answers can let printing pass. Serves HTTPS on 127.0.0.1 only.

Usage: server.py PORT CERT_PEM KEY_PEM   (start.sh makes the certificate and runs this)
"""
import json
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PATHS = {
    "activations": "activation",
    "activations/refresh": "refresh",
    "activations/deactivate": "deactivation",
}


class RefusingHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        action = PATHS.get(self._action_path())
        if action is None:
            self._reply(404, {"succeeded": False, "state": "InvalidLicense", "code": "NOT_FOUND",
                              "message": "Unknown licensing endpoint."})
            return
        self._reply(403, {
            "succeeded": False,
            "state": "InvalidLicense",
            "code": "LICENSE_REFUSED",
            "message": f"The local licensing stand-in refuses every {action}; it cannot activate CheckPrinter Pro.",
            "entitlement": None,
        })

    def _action_path(self):
        # The API base address may carry a path prefix (e.g. /api/); the action is the tail.
        path = self.path.split("?", 1)[0].strip("/")
        return next((known for known in PATHS
                     if path == known or path.endswith("/" + known)), None)

    def _reply(self, status, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    if len(sys.argv) != 4:
        sys.exit(__doc__)
    port, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = ThreadingHTTPServer(("127.0.0.1", port), RefusingHandler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"Licensing stand-in refusing every request at https://localhost:{port}/", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
