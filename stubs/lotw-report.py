#!/usr/bin/env python3
# Stand-in for LoTW's confirmation report (lotwuser/lotwreport.adi): checks login/password and
# answers with the confirmations held in an ADIF file (the records the other stations confirmed,
# each with QSL_RCVD and APP_LoTW_RXQSL "yyyy-mm-dd hh:mm:ss"); qso_qslsince keeps only those
# received after it. APP_LoTW_LASTQSL in the header is the newest RXQSL sent.
# Also the LoTW activity list (lotw-user-activity.csv): serves the given CSV file (CALL,date,time a
# line) with ETag and Last-Modified taken from the file, and answers 304 to a conditional GET while
# the file is unchanged.
# Usage: lotw-report.py <port> <login> <password> <confirmations.adi> [activity.csv]
import email.utils, http.server, os, re, sys, urllib.parse

port, login, password, source = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
activity = sys.argv[5] if len(sys.argv) > 5 else None

def records():
    text = open(source, encoding="ascii", errors="replace").read()
    body = re.split(r"<eoh>", text, flags=re.I)[-1]
    for rec in re.split(r"<eor>", body, flags=re.I):
        f = {m.group(1).upper(): rec[m.end():m.end() + int(m.group(2))]
             for m in re.finditer(r"<(\w+):(\d+)(?::\w)?>", rec)}
        if "CALL" in f:
            yield f

class Handler(http.server.BaseHTTPRequestHandler):
    def activity(self):
        st = os.stat(activity)
        etag, modified = f'"{st.st_mtime_ns:x}-{st.st_size:x}"', email.utils.formatdate(int(st.st_mtime), usegmt=True)
        since = self.headers.get("If-Modified-Since")
        fresh = self.headers.get("If-None-Match") == etag or (
            since and email.utils.parsedate_to_datetime(since).timestamp() >= int(st.st_mtime))
        data = b"" if fresh else open(activity, "rb").read()
        self.send_response(304 if fresh else 200)
        self.send_header("ETag", etag)
        self.send_header("Last-Modified", modified)
        self.send_header("Content-Type", "text/csv")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if activity and urllib.parse.urlsplit(self.path).path.endswith("/lotw-user-activity.csv"):
            return self.activity()
        q = {k: v[0] for k, v in urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query).items()}
        if q.get("login") != login or q.get("password") != password:
            body = "<html><body>Username/password incorrect</body></html>"
        else:
            since = q.get("qso_qslsince", "")
            sent = [f for f in records() if f.get("APP_LOTW_RXQSL", "") > since]
            last = max((f["APP_LOTW_RXQSL"] for f in sent), default=since)
            body = ("ARRL Logbook of the World Status Report\n" + f"<APP_LoTW_LASTQSL:{len(last)}>{last}\n"
                    + f"<APP_LoTW_NUMREC:{len(str(len(sent)))}>{len(sent)}\n<eoh>\n"
                    + "".join("".join(f"<{k}:{len(v)}>{v}\n" for k, v in f.items()) + "<eor>\n" for f in sent))
        data = body.encode("ascii")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *a):
        pass

http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
