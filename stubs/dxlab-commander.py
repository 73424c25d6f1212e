#!/usr/bin/env python3
# Stand-in for DXLab Commander's TCP command port (default 52002): one simulated transceiver
# (VFO frequency in kHz and mode) driven by <command:N>Cmd<parameters:M>... messages:
# CmdGetFreq -> <CmdFreq:n>kHz, CmdSendMode -> <CmdMode:n>mode, CmdSetFreq <xcvrfreq:n>kHz,
# CmdSetMode <1:n>mode. Usage: dxlab-commander.py [port] [start kHz] [start mode]
import re, socket, sys, threading

port = int(sys.argv[1]) if len(sys.argv) > 1 else 52002
rig = {"khz": sys.argv[2] if len(sys.argv) > 2 else "14025.000", "mode": sys.argv[3] if len(sys.argv) > 3 else "USB"}
lock = threading.Lock()

def field(name, value):
    return f"<{name}:{len(value)}>{value}"

def params(p):
    return {m.group(1).lower(): p[m.end():m.end() + int(m.group(2))] for m in re.finditer(r"<([^:>]+):(\d+)>", p)}

def answer(cmd, p):
    with lock:
        if cmd == "CmdGetFreq":
            return field("CmdFreq", rig["khz"])
        if cmd == "CmdSendMode":
            return field("CmdMode", rig["mode"])
        if cmd == "CmdSetFreq" and "xcvrfreq" in params(p):
            rig["khz"] = params(p)["xcvrfreq"].replace(",", ".")
        elif cmd == "CmdSetMode" and "1" in params(p):
            rig["mode"] = params(p)["1"]
    return ""

def serve(conn):
    buf = ""
    with conn:
        while True:
            data = conn.recv(4096)
            if not data:
                return
            buf += data.decode("ascii", "replace")
            while True:
                m = re.match(r"<command:(\d+)>", buf)
                if not m:
                    buf = buf[buf.find("<command:"):] if "<command:" in buf else ""
                    break
                cmd_end = m.end() + int(m.group(1))
                pm = re.match(r"<parameters:(\d+)>", buf[cmd_end:])
                if not pm or len(buf) < cmd_end + pm.end() + int(pm.group(1)):
                    break
                end = cmd_end + pm.end() + int(pm.group(1))
                reply = answer(buf[m.end():cmd_end], buf[cmd_end + pm.end():end])
                buf = buf[end:]
                if reply:
                    conn.sendall(reply.encode("ascii"))

srv = socket.socket()
srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
srv.bind(("127.0.0.1", port))
srv.listen()
while True:
    c, _ = srv.accept()
    threading.Thread(target=serve, args=(c,), daemon=True).start()
