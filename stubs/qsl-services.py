#!/usr/bin/env python3
# Stand-in for the QSL upload services' HTTP endpoints, each with its own login fields and reply
# form: Club Log realtime (/realtime.php), QRZ.com logbook (/api), eQSL.cc (/qslcard/ImportADIF.cfm)
# and HamQTH (/qso_realtime.php). Accepted QSOs (call, date, time, band, mode) are kept per service;
# a QSO sent again is answered as that service answers a duplicate.
# Usage: qsl-services.py <port> <user> <password>   (the password doubles as API key)
import http.server, re, sys, urllib.parse

port, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3]
logs = {}

def qso_keys(adif):
    body = re.split(r"<eoh>", adif, flags=re.I)[-1]
    for rec in re.split(r"<eor>", body, flags=re.I):
        f = {m.group(1).upper(): rec[m.end():m.end() + int(m.group(2))] for m in re.finditer(r"<(\w+):(\d+)(?::\w)?>", rec)}
        if "CALL" in f:
            yield "|".join(f.get(k, "").upper() for k in ("CALL", "QSO_DATE", "TIME_ON", "BAND", "MODE"))

def take(service, adif):
    """Adds the QSOs to the service's log; returns (new, duplicates)."""
    log = logs.setdefault(service, set())
    keys = list(qso_keys(adif))
    new = [k for k in keys if k not in log]
    log.update(new)
    return len(new), len(keys) - len(new)

class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        f = {k: v[0] for k, v in urllib.parse.parse_qs(self.rfile.read(int(self.headers["Content-Length"])).decode()).items()}
        path, code = urllib.parse.urlsplit(self.path).path, 200
        if path.endswith("/realtime.php"):                        # Club Log
            if (f.get("email"), f.get("password"), f.get("api")) != (user, password, password):
                code, body = 403, "Access denied"
            else:
                new, dup = take("clublog", f.get("adif", ""))
                body = "QSO OK" if new else "Dupe"
        elif path.endswith("/api"):                               # QRZ.com logbook
            if f.get("KEY") != password:
                body = "RESULT=AUTH&REASON=invalid+api+key"
            else:
                new, dup = take("qrz", f.get("ADIF", ""))
                body = f"RESULT=OK&LOGID={len(logs['qrz'])}&COUNT=1" if new else "RESULT=FAIL&REASON=Unable+to+add+QSO+to+database:+duplicate"
        elif path.endswith("/ImportADIF.cfm"):                     # eQSL.cc
            if (f.get("EQSL_USER"), f.get("EQSL_PSWD")) != (user, password):
                body = "<HTML><BODY>Error: No match on eQSL_User/eQSL_Pswd</BODY></HTML>"
            else:
                new, dup = take("eqsl", f.get("ADIFData", ""))
                body = f"<HTML><BODY>Result: {new} out of {new + dup} records added<BR>" + ("Warning: Duplicate" if dup else "") + "</BODY></HTML>"
        elif path.endswith("/qso_realtime.php"):                   # HamQTH
            if (f.get("u"), f.get("p")) != (user, password):
                code, body = 403, "Wrong user name or password"
            else:
                new, dup = take("hamqth", f.get("adif", ""))
                code, body = (200, "QSO inserted") if new else (400, "QSO already exists in the log")
        else:
            code, body = 404, "not found"
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *a):
        pass

http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
