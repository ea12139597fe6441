#!/usr/bin/env python3
# Stand-in for the network's FSD server (a game's server: a plain stand-in, not rebuilt). TLS on
# 6810; accounts come from data.json. A good #AP gets #TM and $TM; a wrong password, a callsign
# already connected or a suspended account gets an $ER line and the connection is closed. $FP and
# position lines are logged; #DP or closing ends the session; an unknown packet gets "Syntax error".
import argparse, json, socketserver, ssl, sys, threading, time

KNOWN = ("@", "$FP", "#TM", "$CQ", "$CR", "%", "^")
online, lock = {}, threading.Lock()


def log(*parts):
    print(time.strftime("%H:%M:%S"), *parts, flush=True)


def masked(line):
    f = line.split(":")
    if line.startswith("#AP") and len(f) > 3:
        f[3] = "******"
    return ":".join(f)


class Session(socketserver.StreamRequestHandler):
    def setup(self):
        self.request = self.server.tls.wrap_socket(self.request, server_side=True)
        super().setup()

    def send(self, line):
        log(self.client_address[1], "<<", line)
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        cs = None
        try:
            for raw in self.rfile:
                line = raw.decode("utf-8", "replace").strip()
                if not line:
                    continue
                log(self.client_address[1], ">>", masked(line))
                if line.startswith("#AP") and cs is None:
                    cs = self.login(line)
                    if cs is None:
                        return
                elif line.startswith("#DP"):
                    return
                elif not line.startswith(KNOWN) or cs is None:
                    self.send("$ERSERVER:%s:002:Syntax error" % (cs or "unknown"))
        except (OSError, ValueError) as e:
            log(self.client_address[1], "closed:", e)
        finally:
            with lock:
                if cs and online.get(cs) is self:
                    del online[cs]
            log(self.client_address[1], "session ended", cs or "")

    def login(self, line):
        f = line[3:].split(":")
        cs = f[0].strip().upper()
        pw = f[3].strip() if len(f) > 3 else ""
        acct = self.server.accounts.get(cs)
        with lock:
            if acct is None or acct["password"] != pw:
                err = "006:Invalid CID/password"
            elif acct.get("suspended"):
                err = "008:Account suspended"
            elif cs in online:
                err = "001:Callsign in use"
            else:
                err = None
                online[cs] = self
        if err:
            self.send("$ERSERVER:%s:%s" % (cs, err))
            return None
        self.send("#TMSERVER:%s:Welcome %s, stand-in FSD server" % (cs, acct.get("realname", cs)))
        self.send("$TMSERVER:%s:LOGIN OK" % cs)
        return cs


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--data", required=True)
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=6810)
    a = ap.parse_args()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    srv = socketserver.ThreadingTCPServer((a.host, a.port), Session)
    srv.daemon_threads = True
    srv.handle_error = lambda request, address: log(address[1], "dropped:", sys.exc_info()[1])
    srv.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    srv.tls.minimum_version = ssl.TLSVersion.TLSv1_2
    srv.tls.load_cert_chain(a.cert, a.key)
    with open(a.data, encoding="utf-8") as f:
        srv.accounts = {x["callsign"].upper(): x for x in json.load(f)["accounts"]}
    log("FSD stand-in on %s:%d (TLS), %d accounts" % (a.host, a.port, len(srv.accounts)))
    srv.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
