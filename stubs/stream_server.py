#!/usr/bin/env python3
"""Stand-in for the market-data Stream Server (the feed BriviTro logs in to); not the real server.

Python 3 standard library only. Listens on 127.0.0.1:<port> (default 4000).
Per session:
  "Login; user;pass |"          -> "Login;OK|", or "Login;FAIL|" and the session is closed
  "Request;u;p;SYMBOLDEF|"      -> one DEF packet per known symbol
  "Request;u;p;<type>|"         -> a YR snapshot of each symbol whose prefix (field 2) starts with
                                   the type's first letter (IMKBY -> IMKBH, VIOPY -> VIP),
                                   or "DR;<type>|" when there is none
  "HB;...|"                     -> only read
Every line typed on standard input (a DEF or YU packet, '|' optional) updates the table and is
sent to every logged-in session. Every 5 s each logged-in session gets "DT;yyyyMMddHHmmss|".
Starting symbols come from a DEF file (default: symbols.def beside this script).
"""
import argparse
import datetime
import os
import socket
import sys
import threading
import time

lock = threading.Lock()
send_lock = threading.Lock()
defs = {}      # symbol -> {field: value} from DEF packets
updates = {}   # symbol -> {field: value} from YU packets
sessions = []  # logged-in sockets


def parse(packet):
    """'YU;1=A;3=5' -> ('YU', {1: 'A', 3: '5'})"""
    parts = [p for p in packet.strip().rstrip('|').split(';') if p.strip()]
    kind, fields = parts[0].strip(), {}
    for p in parts[1:]:
        if '=' in p:
            k, v = p.split('=', 1)
            if k.strip().isdigit():
                fields[int(k.strip())] = v
    return kind, fields


def build(kind, fields):
    return kind + ';' + ''.join(f'{k}={v};' for k, v in sorted(fields.items())) + '|'


def apply(line):
    """Stores a DEF or YU packet in the table; returns it framed with '|', or None."""
    if not line.strip():
        return None
    kind, fields = parse(line)
    code = fields.get(1)
    if kind not in ('DEF', 'YU') or not code:
        print(f'ignored: {line.strip()}', flush=True)
        return None
    with lock:
        if kind == 'DEF':
            defs.setdefault(code, {}).update(fields)
        else:
            upd = updates.setdefault(code, {})
            upd.update(fields)
            if 2 not in upd and 2 in defs.get(code, {}):
                upd[2] = defs[code][2]
    return line.strip().rstrip('|') + '|'


def send(sock, text):
    try:
        with send_lock:
            sock.sendall(text.encode('utf-8'))
        return True
    except OSError:
        return False


def broadcast(text):
    with lock:
        targets = list(sessions)
    for s in targets:
        send(s, text)


def answer_request(sock, rtype):
    with lock:
        if rtype == 'SYMBOLDEF':
            out = [build('DEF', f) for f in defs.values()]
        else:
            out = []
            for code in sorted(set(defs) | set(updates)):
                fields = {1: code, 2: defs.get(code, {}).get(2, '')}
                fields.update(updates.get(code, {}))
                if fields[2].startswith(rtype[:1]):
                    out.append(build('YR', fields))
            if not out:
                out = [f'DR;{rtype}|']
    send(sock, ''.join(out))


def handle(sock, user, password):
    logged_in = False
    buf = ''
    try:
        while True:
            data = sock.recv(65536)
            if not data:
                break
            buf += data.decode('utf-8', 'replace')
            while '|' in buf:
                msg, buf = buf.split('|', 1)
                parts = [p.strip() for p in msg.strip().split(';')]
                if parts[0] == 'Login':
                    if parts[1:3] == [user, password]:
                        send(sock, 'Login;OK|')
                        logged_in = True
                        with lock:
                            sessions.append(sock)
                        threading.Thread(target=clock, args=(sock,), daemon=True).start()
                    else:
                        send(sock, 'Login;FAIL|')
                        return
                elif logged_in and parts[0] == 'Request' and len(parts) >= 4:
                    print(f'request: {parts[3]}', flush=True)
                    answer_request(sock, parts[3])
    except OSError:
        pass
    finally:
        with lock:
            if sock in sessions:
                sessions.remove(sock)
        sock.close()


def clock(sock):
    """Every 5 s sends DT with this machine's clock while the session stays logged in."""
    while True:
        time.sleep(5)
        with lock:
            if sock not in sessions:
                return
        if not send(sock, 'DT;' + datetime.datetime.now().strftime('%Y%m%d%H%M%S') + '|'):
            return


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description='Stream Server stand-in')
    ap.add_argument('--port', type=int, default=4000)
    ap.add_argument('--user', default='testuser')
    ap.add_argument('--password', default='password')
    ap.add_argument('--defs', default=os.path.join(here, 'symbols.def'))
    args = ap.parse_args()

    with open(args.defs, encoding='utf-8') as f:
        for line in f:
            apply(line)

    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(('127.0.0.1', args.port))
    server.listen()
    print(f'Stream Server stand-in listening on 127.0.0.1:{args.port}', flush=True)

    def accept():
        while True:
            sock, _ = server.accept()
            threading.Thread(target=handle, args=(sock, args.user, args.password), daemon=True).start()

    threading.Thread(target=accept, daemon=True).start()
    for line in sys.stdin:
        packet = apply(line)
        if packet:
            broadcast(packet)
    # stdin closed: keep serving until killed
    threading.Event().wait()


if __name__ == '__main__':
    main()
