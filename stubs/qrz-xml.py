#!/usr/bin/env python3
# Stand-in for the QRZ.com XML data service (xml/current/) and the HamQTH XML service (xml.php),
# both answering from one station table. QRZ.com: ?username&password&agent logs in and hands out a
# session key; ?s=<key>&callsign=<call> answers. HamQTH (a path ending in xml.php): ?u&p logs in and
# hands out a session_id; ?id=<session_id>&callsign=<call>&prg answers. The table is a tab-separated
# file with a header line naming QRZ's <Callsign> fields (call, fname, name, addr2, grid, dxcc, ...);
# HamQTH's answer carries the same data under HamQTH's names.
# Usage: qrz-xml.py <port> <user> <password> <stations.tsv> [subexp]
#   subexp: the QRZ.com subscription reported at login, e.g. "Fri Dec 31 00:00:00 2027" for a subscriber;
#   default "non-subscriber".
import http.server, secrets, sys, urllib.parse
from xml.sax.saxutils import escape

port, user, password, table = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
subexp = sys.argv[5] if len(sys.argv) > 5 else "non-subscriber"
rows = [line.rstrip("\n").split("\t") for line in open(table, encoding="utf-8") if line.strip()]
stations = {r[0].upper(): dict(zip(rows[0], r)) for r in rows[1:]}
sessions = set()
# QRZ.com field -> HamQTH field
HAMQTH = {"call": "callsign", "fname": "nick", "addr2": "qth", "land": "country", "grid": "grid", "dxcc": "adif",
          "cqzone": "cq", "ituzone": "itu", "lat": "latitude", "lon": "longitude", "qslmgr": "qsl", "lotw": "lotw",
          "eqsl": "eqsl", "mqsl": "qsldirect", "dok": "dok", "state": "us_state", "email": "email"}

def doc(inner):
    return ('<?xml version="1.0" encoding="utf-8"?>\n<QRZDatabase version="1.34" xmlns="http://xmldata.qrz.com">'
            + inner + '</QRZDatabase>').encode("utf-8")

def session(key=None, error=None):
    return ("<Session>" + (f"<Key>{key}</Key><SubExp>{escape(subexp)}</SubExp>" if key else "")
            + (f"<Error>{escape(error)}</Error>" if error else "") + "</Session>")

def hamqth(inner):
    return ('<?xml version="1.0"?>\n<HamQTH version="2.8" xmlns="https://www.hamqth.com">' + inner + '</HamQTH>').encode("utf-8")

def ham_session(sid=None, error=None):
    return ("<session>" + (f"<session_id>{sid}</session_id>" if sid else "")
            + (f"<error>{escape(error)}</error>" if error else "") + "</session>")

def ham_search(st):
    f = {HAMQTH[k]: v for k, v in st.items() if k in HAMQTH and v}
    full = " ".join(v for v in (st.get("fname"), st.get("name")) if v)
    if full:
        f["adr_name"] = full
    return "<search>" + "".join(f"<{k}>{escape(v)}</{k}>" for k, v in f.items()) + "</search>"

def login():
    key = secrets.token_hex(16)
    sessions.add(key)
    return key

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        q = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        if url.path.endswith("xml.php"):                                  # HamQTH
            if "u" in q:
                ok = q["u"] == user and q.get("p") == password
                body = hamqth(ham_session(login()) if ok else ham_session(error="Wrong user name or password"))
            elif q.get("id") not in sessions:
                body = hamqth(ham_session(error="Session does not exist or expired"))
            else:
                st = stations.get(q.get("callsign", "").upper())
                body = hamqth(ham_search(st) if st else ham_session(error="Callsign not found"))
        elif "username" in q:                                             # QRZ.com
            if q["username"] == user and q.get("password") == password:
                body = doc(session(login()))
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
