#!/usr/bin/env python3
"""Stand-in for the KC2G SSN service (essn.json) that SsnProvider fetches.

Serves the JSON file given on the command line (shape {"24h":[{"time":<unix s>,"ssn":<n>}, ...]}) at every
GET path, on 127.0.0.1 only. Point the program at it with PropOptions.SsnUrl / PropControllerConfig.SsnUrl,
e.g. http://127.0.0.1:8765/api/essn.json.

    python3 stubs/ssn/ssn_server.py stubs/ssn/essn.json [port]
"""
import http.server
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        with open(sys.argv[1], "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit("usage: ssn_server.py FILE.json [port]")
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
