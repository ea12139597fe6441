#!/usr/bin/env python3
# Stand-in for the X-Plane plugin (X-Plane is not rebuilt): reads host, port, callsign and password
# from the plugin's pilot_client.ini as the plugin does, connects to the client's bridge, sends
# #ACF and #AP, flies a short ZSAM-ZSPD flight as FSD position reports (about two minutes), pushes
# COM1 frequencies to UDP 6812, queries the client's account API and prints what comes back.
import argparse, json, math, os, socket, sys, threading, time, urllib.request

here = os.path.dirname(os.path.abspath(__file__))
INI = os.path.join(here, "..", "run", "xplane", "Resources", "plugins", "Rentatra_Plugin", "pilot_client.ini")

# phase, seconds, on ground, ground speed (kt) at start and end, COM1 tuned at the start of the phase
PHASES = [("parked", 5, True, 0, 0, "118.600"), ("taxi out", 10, True, 15, 15, None),
          ("take-off roll", 5, True, 40, 150, None), ("climb", 25, False, 170, 420, "119.700"),
          ("cruise", 30, False, 450, 450, "125.950"), ("descent", 30, False, 420, 220, "123.450"),
          ("final", 6, False, 140, 140, "120.300"), ("rollout", 5, True, 120, 20, "118.800"),
          ("taxi in", 10, True, 15, 15, None), ("stopped", 3, True, 0, 0, None)]


def read_ini(path):
    values = {}
    with open(path, encoding="utf-8") as f:
        for line in f:
            if "=" in line and not line.lstrip().startswith((";", "#", "[")):
                k, v = line.split("=", 1)
                values[k.strip().lower()] = v.strip()
    return values


def account():
    try:
        with urllib.request.urlopen("http://127.0.0.1:6813/account", timeout=3) as r:
            return r.read().decode()
    except OSError as e:
        return "account API: %s" % e


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--ini", default=INI)
    ap.add_argument("--data", default=os.path.join(here, "data.json"))
    ap.add_argument("--type", default="B738")
    ap.add_argument("--reg", default="B-1234")
    ap.add_argument("--step", type=float, default=1.0, help="seconds between position reports")
    a = ap.parse_args()
    ini = read_ini(a.ini)
    cs, pw = ini.get("callsign", ""), ini.get("password", "")
    if not cs or not pw:
        print("no callsign/password in", a.ini, "- log in with the client first")
        return 1
    with open(a.data, encoding="utf-8") as f:
        ports = json.load(f)["airports"]
    dep, arr = ports["ZSAM"], ports["ZSPD"]
    print("account API before:", account())

    sock = socket.create_connection((ini.get("host", "127.0.0.1"), int(ini.get("port", "6811"))))
    reply = []

    def reader():
        for raw in sock.makefile("rb"):
            line = raw.decode("utf-8", "replace").strip()
            reply.append(line)
            print("  <<", line, flush=True)

    threading.Thread(target=reader, daemon=True).start()
    send = lambda line: sock.sendall((line + "\r\n").encode())
    send("#ACF:%s:%s" % (a.type, a.reg))
    send("#AP%s:SERVER:%s:%s:1:9:1:Stand-in pilot" % (cs, cs, pw))
    for _ in range(50):
        if any(l.startswith(("$TM", "$ER")) for l in reply):
            break
        time.sleep(0.2)
    if not any(l.startswith("$TM") for l in reply):
        print("login was not accepted")
        return 1
    print("account API after login:", account())

    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    total = sum(p[1] for p in PHASES if not p[2])
    hdg = math.atan2(arr["lon"] - dep["lon"], arr["lat"] - dep["lat"])
    lat, lon, flown = dep["lat"], dep["lon"], 0
    for name, secs, ground, gs0, gs1, com in PHASES:
        print("--", name, flush=True)
        if com:
            udp.sendto(com.encode(), ("127.0.0.1", 6812))
            print("   COM1", com)
        for i in range(secs):
            gs = gs0 + (gs1 - gs0) * i // max(secs - 1, 1)
            if ground:  # 1 NM = 1/60 degree
                lat += gs * a.step / 216000 * math.cos(hdg)
                lon += gs * a.step / 216000 * math.sin(hdg)
            else:
                flown += 1
                lat = dep["lat"] + (arr["lat"] - dep["lat"]) * flown / total
                lon = dep["lon"] + (arr["lon"] - dep["lon"]) * flown / total
            alt = {"climb": dep["elev"] + 1200 * (i + 1), "cruise": 30000, "descent": 30000 - 980 * (i + 1),
                   "final": arr["elev"] + 10 * a.step * (secs - i)}.get(name, dep["elev"] if flown == 0 else arr["elev"])
            pbh = (int(math.degrees(hdg) % 360 / 360 * 1024) & 0x3FF) << 2 | (2 if ground else 0)
            send("@N:%s:2000:1:%.5f:%.5f:%d:%d:%d:0" % (cs, lat, lon, alt, gs, pbh))
            time.sleep(a.step)
    print("account API at the end:", account())
    send("#DP" + cs)
    time.sleep(1)
    sock.close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
