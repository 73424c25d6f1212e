#!/usr/bin/env python3
"""Stand-in for rigctld (Hamlib >= 4.7, model 3013) with a Paragon 585 behind it.

Answers the rigctld text commands the program sends (f F m M s S i I V v l \\set_cache) and
the raw CI-V frames of \\send_raw icom 0xFE:0xFE:0x5E:0xE0:...:0xFD as the Paragon does:
7E 01 <text> TAG set/clear, 7E 00 status (bit 0 TAG, bit 1 split, bit 3 VFO A), 7E 05 <text>
scrolling text, 07 00/01/A0 VFO A/B/A=B, 0F 00/01 split, 04 read mode, 06 mm ff set mode.
Replies are one line of hex bytes (FE FE E0 5E FB FD = ok, ... FA FD = rejected).
Every raw frame and its reply is appended to the log file, one "sent -> reply" line each.

  paragon-rigctld.py <port> [log file] [--no-tag]   (--no-tag: display not in TAG mode, TAG rejected)
"""
import socketserver, sys, threading

MODES = {"LSB": 0x00, "USB": 0x01, "AM": 0x02, "CW": 0x03, "RTTY": 0x04, "FM": 0x05, "CWR": 0x07, "RTTYR": 0x08}
NAMES = {v: k for k, v in MODES.items()}
ADDR, CTRL = 0x5E, 0xE0


class Paragon:
    def __init__(self, tag_mode):
        self.lock = threading.Lock()
        self.hz = {"A": 7030000, "B": 7030000}
        self.mode = {"A": ("CW", 500), "B": ("CW", 500)}
        self.vfo, self.split, self.tag_mode = "A", False, tag_mode
        self.tag, self.ticker = "", ""

    def other(self):
        return "B" if self.vfo == "A" else "A"

    def reply(self, *body):
        return " ".join("%02X" % b for b in (0xFE, 0xFE, CTRL, ADDR) + body + (0xFD,))

    def civ(self, f):
        """One CI-V frame to the radio; returns the radio's answer line."""
        if len(f) < 6 or f[:4] != [0xFE, 0xFE, ADDR, CTRL] or f[-1] != 0xFD:
            return ""  # not for us: the radio stays silent
        cmd, data = f[4], f[5:-1]
        ok, ng = self.reply(0xFB), self.reply(0xFA)
        if cmd == 0x7E and data[:1] == [0x01]:
            if not self.tag_mode:
                return ng
            self.tag = bytes(data[1:]).decode("ascii")
            return ok
        if cmd == 0x7E and data == [0x00]:
            st = (1 if self.tag_mode else 0) | (2 if self.split else 0) | (8 if self.vfo == "A" else 0)
            return self.reply(0x7E, 0x00, st)
        if cmd == 0x7E and data[:1] == [0x05]:
            self.ticker = bytes(data[1:]).decode("ascii")
            return ok
        if cmd == 0x07 and data in ([0x00], [0x01]):
            self.vfo = "A" if data[0] == 0 else "B"
            return ok
        if cmd == 0x07 and data == [0xA0]:
            self.hz["B"], self.mode["B"] = self.hz["A"], self.mode["A"]
            return ok
        if cmd == 0x0F and data in ([0x00], [0x01]):
            self.split = data[0] == 1
            return ok
        if cmd == 0x04 and not data:
            return self.reply(0x04, MODES.get(self.mode[self.vfo][0], 0x03), 0x01)
        if cmd == 0x06 and len(data) == 2 and data[0] in NAMES:
            self.mode[self.vfo] = (NAMES[data[0]], self.mode[self.vfo][1])
            return ok
        return ng

    def command(self, line):
        p = line.split()
        if not p:
            return None
        c, a = p[0], p[1:]
        if c == "f":
            return "%d" % self.hz[self.vfo]
        if c == "F" and a:
            self.hz[self.vfo] = int(float(a[0]))
            return "RPRT 0"
        if c == "m":
            m, pb = self.mode[self.vfo]
            return "%s\n%d" % (m, pb)
        if c == "M" and a and a[0] in MODES:
            self.mode[self.vfo] = (a[0], int(a[1]) if len(a) > 1 and int(a[1]) > 0 else self.mode[self.vfo][1])
            return "RPRT 0"
        if c == "s":
            return "%d\nVFO%s" % (self.split, self.other() if self.split else "A")
        if c == "S" and a:
            self.split = a[0] == "1"
            return "RPRT 0"
        if c == "i":
            return "%d" % self.hz[self.other()]
        if c == "I" and a:
            self.hz[self.other()] = int(float(a[0]))
            return "RPRT 0"
        if c == "V" and a and a[0] in ("VFOA", "VFOB"):
            self.vfo = a[0][-1]
            return "RPRT 0"
        if c == "v":
            return "VFO" + self.vfo
        if c == "l" and a == ["STRENGTH"]:
            return "-20"
        if c == "\\set_cache":
            return "RPRT 0"
        if c == "\\send_raw" and len(a) == 2:
            try:
                frame = [int(t, 16) for t in a[1].replace(";", ":").split(":")]
            except ValueError:
                return "RPRT -1"
            return self.civ(frame)
        return "RPRT -11"


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        rig = self.server.rig
        for raw in self.rfile:
            line = raw.decode("ascii", "replace").strip()
            with rig.lock:
                out = rig.command(line)
                if out is not None and line.startswith("\\send_raw"):
                    with open(self.server.log, "a") as log:
                        log.write("%s -> %s\n" % (line.split()[-1], out or "(no answer)"))
            if out is not None:
                self.wfile.write((out + "\n").encode("ascii"))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    args = [a for a in sys.argv[1:] if not a.startswith("--")]
    srv = Server(("127.0.0.1", int(args[0]) if args else 4532), Handler)
    srv.log = args[1] if len(args) > 1 else "/dev/null"
    srv.rig = Paragon("--no-tag" not in sys.argv)
    srv.serve_forever()
