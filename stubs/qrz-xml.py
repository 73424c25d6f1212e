#!/usr/bin/env python3
# Stand-in for the QRZ.com XML data service (xml/current/): ?username&password&agent logs in and
# hands out a session key; ?s=<key>&callsign=<call> answers from a station table, a tab-separated
# file with a header line naming QRZ's <Callsign> fields (call, fname, name, addr2, grid, dxcc, ...).
# Usage: qrz-xml.py <port> <user> <password> <stations.tsv>
import http.server, secrets, sys, urllib.parse
from xml.sax.saxutils import escape

port, user, password, table = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
rows = [line.rstrip("\n").split("\t") for line in open(table, encoding="utf-8") if line.strip()]
stations = {r[0].upper(): dict(zip(rows[0], r)) for r in rows[1:]}
sessions = set()

def doc(inner):
    return ('<?xml version="1.0" encoding="utf-8"?>\n<QRZDatabase version="1.34" xmlns="http://xmldata.qrz.com">'
            + inner + '</QRZDatabase>').encode("utf-8")

def session(key=None, error=None):
    return ("<Session>" + (f"<Key>{key}</Key><SubExp>non-subscriber</SubExp>" if key else "")
            + (f"<Error>{escape(error)}</Error>" if error else "") + "</Session>")

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        q = {k: v[0] for k, v in urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query).items()}
        if "username" in q:
            if q["username"] == user and q.get("password") == password:
                key = secrets.token_hex(16)
                sessions.add(key)
                body = doc(session(key))
            else:
                body = doc(session(error="Username/password incorrect"))
        elif q.get("s") not in sessions:
            body = doc(session(error="Session Timeout"))
        else:
            call = q.get("callsign", "").upper()
            st = stations.get(call)
            body = doc("".join(f"<{k}>{escape(v)}</{k}>" for k, v in st.items() if v).join(("<Callsign>", "</Callsign>"))
                       + session(q["s"]) if st else session(q["s"], f"Not found: {call}"))
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *a):
        pass

http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
