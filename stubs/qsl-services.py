#!/usr/bin/env python3
# Stand-in for the QSL upload services' HTTP endpoints, each with its own login fields and reply
# form: Club Log realtime (/realtime.php) and REST (/qso, /qso/batch, /me/usage with a Bearer token),
# QRZ.com logbook (/api), eQSL.cc (/qslcard/ImportADIF.cfm) and HamQTH (/qso_realtime.php). Accepted
# QSOs (call, date, time, band, mode) are kept per service (Club Log's two paths share one log);
# a QSO sent again is answered as that service answers a duplicate.
# QRZ's ACTION=STATUS answers the logbook's callsign (the user, upper case) and the count of QSOs it holds.
# Usage: qsl-services.py <port> <user> <password>   (the password doubles as API key and Club Log token)
import http.server, json, re, sys, urllib.parse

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

def rest_item(adif):
    """One Club Log REST entry: created with its qsoid, or duplicate."""
    new, dup = take("clublog", adif)
    if new:
        return {"status": "created", "qsoid": len(logs["clublog"])}
    return {"status": "duplicate", "message": "QSO already in log"} if dup else {"status": "rejected", "message": "no QSO in ADIF"}

class Handler(http.server.BaseHTTPRequestHandler):
    def rest(self, path, raw):
        """Club Log REST: JSON replies; a wrong Bearer token gets 401."""
        if self.headers.get("Authorization") != "Bearer " + password:
            return 401, {"error": {"message": "invalid token"}}
        if path.endswith("/me/usage"):
            return 200, {"qso_uploads_per_day": len(logs.get("clublog", ()))}
        if raw is None:
            return 404, {"message": "not found"}
        req = json.loads(raw or "{}")
        if path.endswith("/qso/batch"):
            return 200, {"results": [dict(rest_item(e.get("adif", "")), index=i) for i, e in enumerate(req.get("qsos", []))]}
        item = rest_item(req.get("adif", ""))
        return (201 if item["status"] == "created" else 200), item

    def reply(self, code, body, ctype="text/plain"):
        data = body.encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        code, obj = self.rest(path, None)
        self.reply(code, json.dumps(obj), "application/json")

    def do_POST(self):
        raw = self.rfile.read(int(self.headers["Content-Length"])).decode()
        path, code = urllib.parse.urlsplit(self.path).path, 200
        if path.endswith("/qso") or path.endswith("/qso/batch"):    # Club Log REST
            code, obj = self.rest(path, raw)
            return self.reply(code, json.dumps(obj), "application/json")
        f = {k: v[0] for k, v in urllib.parse.parse_qs(raw).items()}
        if path.endswith("/realtime.php"):                        # Club Log
            if (f.get("email"), f.get("password"), f.get("api")) != (user, password, password):
                code, body = 403, "Access denied"
            else:
                new, dup = take("clublog", f.get("adif", ""))
                body = "QSO OK" if new else "Dupe"
        elif path.endswith("/api"):                               # QRZ.com logbook
            if f.get("KEY") != password:
                body = "RESULT=AUTH&REASON=invalid+api+key"
            elif f.get("ACTION") == "STATUS":
                body = f"RESULT=OK&CALLSIGN={user.upper()}&COUNT={len(logs.get('qrz', ()))}"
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
        self.reply(code, body)

    def log_message(self, *a):
        pass

http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
