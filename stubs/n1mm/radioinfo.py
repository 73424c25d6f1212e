#!/usr/bin/env python3
# Stand-in for N1MM Logger+'s "Broadcast Data → Radio" output: sends a <RadioInfo> UDP datagram
# for one radio window every second and at once after each change. Frequencies are given in kHz
# and sent as N1MM+ writes them, in 10 Hz steps. Changes come as lines on stdin:
#   <kHz> [mode]    e.g. "7025.5 CW"   – RX (and TX, unless split) frequency and mode
#   split <kHz>     – split on, TX frequency;   split off
#   quit            (without it, sending goes on after stdin ends, until the process is killed)
# The default target 127.255.255.255:12060 is a loopback broadcast, so the program's RadioInfo
# listener receives it even while another socket (the N1MM+ stand-in) shares port 12060.
# Usage: radioinfo.py [host] [port] [kHz] [mode]
import socket, sys, threading

host = sys.argv[1] if len(sys.argv) > 1 else "127.255.255.255"
port = int(sys.argv[2]) if len(sys.argv) > 2 else 12060
radio = {"rx": float(sys.argv[3]) if len(sys.argv) > 3 else 14025.0,
         "mode": sys.argv[4].upper() if len(sys.argv) > 4 else "CW", "tx": None}
lock = threading.Lock()
changed = threading.Event()
sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)


def steps(khz):
    return str(int(round(khz * 100)))


def packet():
    with lock:
        rx, tx, mode = radio["rx"], radio["tx"], radio["mode"]
    return ('<?xml version="1.0" encoding="utf-8"?>\r\n<RadioInfo>\r\n'
            "\t<app>N1MM</app>\r\n\t<StationName>N1MM-STANDIN</StationName>\r\n\t<RadioNr>1</RadioNr>\r\n"
            f"\t<Freq>{steps(rx)}</Freq>\r\n\t<TXFreq>{steps(tx if tx else rx)}</TXFreq>\r\n"
            f"\t<Mode>{mode}</Mode>\r\n\t<IsSplit>{'True' if tx else 'False'}</IsSplit>\r\n"
            "\t<ActiveRadioNr>1</ActiveRadioNr>\r\n\t<IsTransmitting>False</IsTransmitting>\r\n"
            "\t<IsConnected>True</IsConnected>\r\n</RadioInfo>").encode("utf-8")


def sender():
    while True:
        sock.sendto(packet(), (host, port))
        changed.wait(1.0)
        changed.clear()


threading.Thread(target=sender, daemon=True).start()
print(f"RadioInfo to {host}:{port}: {radio['rx']} kHz {radio['mode']}", flush=True)
for line in sys.stdin:
    w = line.split()
    if not w:
        continue
    try:
        with lock:
            if w[0] == "quit":
                break
            if w[0] == "split":
                radio["tx"] = None if w[1] == "off" else float(w[1])
            else:
                radio["rx"] = float(w[0])
                if len(w) > 1:
                    radio["mode"] = w[1].upper()
    except (ValueError, IndexError):
        print("? " + line.strip(), flush=True)
        continue
    changed.set()
    print(f"RadioInfo: {radio['rx']} kHz {radio['mode']}" + (f", split TX {radio['tx']} kHz" if radio["tx"] else ""), flush=True)
else:
    threading.Event().wait()   # stdin ended without "quit": keep sending until killed
