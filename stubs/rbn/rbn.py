#!/usr/bin/env python3
# Stand-in for the Reverse Beacon Network on this machine, fed from one spots file:
#   telnet (default port 7000): "Please enter your call: " prompt, then every spot of the file as an
#     RBN "DX de" line stamped with the current UTC time; lines appended to the file later follow
#     within a second (like tail -f).
#   HTTP (default port 8080): GET /spots.php?h=<id>&cdx=<CALL>&s=0&r=<rows> answers the history JSON
#     {"spots":{"<key>":[skimmer, kHz, call, snr, wpm, "", age_s, "", mode_flag],…}} with the file's
#     spots of that call (age = seconds since the stand-in read the line; mode_flag 1 = CW);
#     with --token ID, another h gets {"error":"…","ver_h":ID} as the site does for a stale ID.
# Spots file: one spot a line, "skimmer kHz call snr speed [mode [text…]]", e.g.
#   DL8LAS-# 14025.3 DL1ABC 17 28 CW CQ
# mode CW (speed in WPM, the default) or RTTY (BPS); text defaults to CQ; lines starting with "#" are comments.
# Usage: rbn.py spots.txt [--telnet 7000] [--http 8080] [--token ID]
import argparse, json, socketserver, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("spots")
ap.add_argument("--telnet", type=int, default=7000)
ap.add_argument("--http", type=int, default=8080)
ap.add_argument("--token")
args = ap.parse_args()

spots = []          # (read time, skimmer, kHz, call, snr, speed, mode, text)
lock = threading.Lock()
grew = threading.Condition(lock)


def reader():
    done = 0        # lines of the file taken so far
    while True:
        try:
            with open(args.spots, encoding="utf-8") as f:
                lines = f.read().splitlines()
        except OSError:
            lines = []
        new = []
        for line in lines[done:]:
            w = line.split()
            if len(w) < 5 or w[0].startswith("#"):
                continue
            try:
                new.append((time.time(), w[0].upper(), float(w[1]), w[2].upper(), int(w[3]), int(w[4]),
                            (w[5] if len(w) > 5 else "CW").upper(), " ".join(w[6:]) or "CQ"))
            except ValueError:
                print("spots file: skipped " + line, flush=True)
        with lock:
            done = max(done, len(lines))
            if new:
                spots.extend(new)
                grew.notify_all()
        time.sleep(1)


def dx_line(s):
    _, sk, khz, call, snr, speed, mode, text = s
    unit = "BPS" if mode == "RTTY" else "WPM"
    return f"DX de {sk + ':':<11}{khz:>9.1f}  {call:<12} {mode:<5}{snr:>3} dB {speed:>3} {unit}  {text:<8} {time.strftime('%H%MZ', time.gmtime())}\r\n"


class Telnet(socketserver.StreamRequestHandler):
    def handle(self):
        self.wfile.write(b"\r\nWelcome to the Reverse Beacon Network stand-in.\r\n\r\nPlease enter your call: ")
        call = self.rfile.readline().decode("ascii", "replace").strip().upper()
        if not call:
            return
        print(f"telnet: {call} logged in from {self.client_address[0]}", flush=True)
        self.wfile.write(f"\r\nHello {call}, spots follow.\r\n\r\n".encode("ascii"))
        sent = 0
        try:
            while True:
                with lock:
                    while sent == len(spots):
                        grew.wait()
                    batch = spots[sent:]
                    sent = len(spots)
                for s in batch:
                    self.wfile.write(dx_line(s).encode("ascii"))
                self.wfile.flush()
        except OSError:
            print(f"telnet: {call} gone", flush=True)


class Http(BaseHTTPRequestHandler):
    def do_GET(self):
        u = urllib.parse.urlsplit(self.path)
        q = urllib.parse.parse_qs(u.query)
        if u.path != "/spots.php":
            self.send_error(404)
            return
        if args.token and q.get("h", [""])[0] != args.token:
            body = {"error": "invalid h", "ver_h": args.token}
        else:
            call = q.get("cdx", [""])[0].upper()
            rows = int(q.get("r", ["100"])[0])
            now = time.time()
            with lock:
                mine = [s for s in spots if s[3] == call][-rows:]
            body = {"spots": {str(i): [s[1], f"{s[2]:.1f}", s[3], s[4], s[5], "", int(now - s[0]), "", 1 if s[6] == "CW" else 0]
                              for i, s in enumerate(mine)}}
        data = json.dumps(body).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
threading.Thread(target=reader, daemon=True).start()
tel = socketserver.ThreadingTCPServer(("", args.telnet), Telnet)
threading.Thread(target=tel.serve_forever, daemon=True).start()
print(f"RBN stand-in: telnet {args.telnet}, HTTP {args.http}, spots from {args.spots}", flush=True)
ThreadingHTTPServer(("", args.http), Http).serve_forever()
