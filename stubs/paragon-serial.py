#!/usr/bin/env python3
"""Stand-in for a Ten-Tec TT-585 Paragon on its serial line (1200 Bd 8N1), on a pseudo-terminal.

Makes a pty, links <port path> to its device (e.g. /tmp/ttyPARAGON, to be entered as COM port)
and answers the status request '\\' (0x5C) with the Paragon's 30-byte status block:
bytes 0-6 frequency in 10 Hz as decimal digits, 7 mode bits (2 CW, 4 USB, 8 LSB, 16 AM, 32 FM,
64 RTTY), 8 filter bits (128 6k, 64 2.4k, 32 1.8k, 16 0.5k, 8 0.25k), 9 flags (8 VFO A,
4 VFO B, 2 split, 1 AUX TAG), the rest 0. Any other byte (a key code) is only logged to stderr.

  paragon-serial.py <port path> [kHz] [mode] [--no-tag]
"""
import os, sys, tty

MODES = {"CW": 2, "USB": 4, "LSB": 8, "AM": 16, "FM": 32, "RTTY": 64}
args = [a for a in sys.argv[1:] if not a.startswith("--")]
link = args[0]
hz = int(round(float(args[1] if len(args) > 1 else "7030.0") * 1000))
mode = MODES[(args[2] if len(args) > 2 else "CW").upper()]
flags = 0x08 | (0 if "--no-tag" in sys.argv else 0x01)

master, slave = os.openpty()
tty.setraw(master)
tty.setraw(slave)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(slave), link)
print(link, "->", os.ttyname(slave), flush=True)


def status():
    digits = [int(c) for c in "%07d" % (hz // 10)]
    return bytes(digits + [mode, 0x10 if mode == 2 else 0x40, flags] + [0] * 20)


try:
    while True:
        for b in os.read(master, 64):
            if b == 0x5C:
                os.write(master, status())
            else:
                print("key %02X" % b, file=sys.stderr, flush=True)
finally:
    os.remove(link)
