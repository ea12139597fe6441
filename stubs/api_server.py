#!/usr/bin/python3
# Stand-in for the Hub, map and voice HTTPS APIs (hub./map./voice.rentatra.com on one port):
# dispatch plans, claim, pilot authorization, PIREP, voice token, frequency -> voice channel,
# airway route query and the voice server's online users (read from mumble-server over Ice).
import argparse, heapq, json, math, os, re, secrets, ssl, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, quote

A = D = None  # CLI arguments, data.json
LOCK = threading.RLock()
ICE = {"comm": None, "srv": None, "lock": threading.Lock()}
PLAN_FIELDS = ("id flight_ref flight_no dep arr etd acft_reg type_code route status cruise_fl pax "
               "cargo_kg block_fuel_kg trip_fuel_kg mine").split()
ROUTES = {}

def nm(a, b):  # great-circle distance in NM between (lat, lon) pairs
    la1, lo1, la2, lo2 = map(math.radians, (*a, *b))
    h = math.sin((la2 - la1) / 2) ** 2 + math.cos(la1) * math.cos(la2) * math.sin((lo2 - lo1) / 2) ** 2
    return 2 * 3440.065 * math.asin(min(1.0, math.sqrt(h)))

def in_poly(y, x, poly):  # ray casting over [[lat, lon], ...]
    c = False
    for (y1, x1), (y2, x2) in zip(poly, poly[-1:] + poly[:-1]):
        if (y1 > y) != (y2 > y) and x < (x2 - x1) * (y - y1) / (y2 - y1) + x1: c = not c
    return c

# ── state folder: state.json (plan claims/landings over data.json) and pireps.jsonl ──
def load_state():
    try:
        with open(os.path.join(A.state, "state.json"), encoding="utf-8") as f: return json.load(f)
    except (OSError, ValueError): return {}

def set_plan(pid, **kw):  # write-then-rename, so readers never see half a file
    with LOCK:
        st, p = load_state(), os.path.join(A.state, "state.json")
        st.setdefault(str(pid), {}).update(kw)
        with open(p + ".tmp", "w", encoding="utf-8") as f: json.dump(st, f, ensure_ascii=False, indent=1)
        os.replace(p + ".tmp", p)

def find_plan(cs, pid=None):  # the callsign's plan `pid`, or without pid its first plan not landed
    st, cs = load_state(), (cs or "").strip().upper()
    for p in D["plans"]:
        p = dict(p, **st.get(str(p["id"]), {}))
        if p["callsign"] == cs and (p["id"] == pid if pid is not None else p["status"] != "landed"):
            return p

def to_int(v):
    try: return int(v)
    except (TypeError, ValueError): return None

def type_ok(plan, t):
    return not t or t.strip().upper() in plan["allowed_types"]

def err(code, msg, *a):
    return code, {"ok": False, "error": msg % a}

def fail(reason, **kw):  # a well-formed negative answer (HTTP 200, ok false)
    return 200, dict(ok=False, reason=reason, **kw)

def api(method, path):
    return lambda fn: ROUTES.setdefault((method, path), fn)

# ── endpoints: (query dict, body dict) -> (status, answer) ──
@api("GET", "/api/dispatch/mine")
def dispatch_mine(q, b):
    p = find_plan(q.get("callsign"))
    return 200, {"plan": {k: p[k] for k in PLAN_FIELDS} if p else None}

@api("POST", "/api/dispatch/claim")
def dispatch_claim(q, b):
    cs, pid, t = str(b.get("callsign") or "").upper(), to_int(b.get("plan_id")), b.get("type")
    p = find_plan(cs, pid) if cs and pid else None
    if not p: return err(404, "签派单 %s 不属于呼号 %s", b.get("plan_id"), cs)
    if not type_ok(p, t): return err(403, "机型 %s 不在放行机型 %s 内", t, "/".join(p["allowed_types"]))
    set_plan(p["id"], mine=True, claimed_type=t, claimed_reg=b.get("acft_reg"))
    return 200, {"ok": True}

@api("GET", "/api/pilot/authorization")
def authorization(q, b):
    cs, t = (q.get("callsign") or "").upper(), (q.get("type") or "").strip().upper()
    pid = to_int(q.get("plan_id"))
    p = (find_plan(cs, pid) if pid else None) or find_plan(cs)
    r = {"ok": False, "callsign": cs, "type": t, "plan_type": "", "plan_reg": "", "plan_id": 0,
         "reason": "没有签派单", "aircraft": None, "allowed_types": []}
    if not p: return 200, r
    ac = next((a for a in D["aircraft"] if a["registration"] == p["acft_reg"]), None)
    ok, allowed = type_ok(p, t), p["allowed_types"]
    r.update(ok=ok, plan_type=p["type_code"], plan_reg=p["acft_reg"], plan_id=p["id"], allowed_types=allowed,
             aircraft={k: ac[k] for k in ("id", "registration", "name", "subfleet_id")} if ac else None,
             reason="" if ok else "机型 %s 不在签派单 %s 的放行机型内（允许：%s）"
             % (t, p["flight_no"], "、".join(allowed)))
    return 200, r

@api("POST", "/api/pirep")
def pirep(q, b):
    cs, pid, t = str(b.get("callsign") or "").upper(), to_int(b.get("plan_id")), b.get("aircraft")
    if not cs or not pid: return err(400, "缺少 callsign 或 plan_id")
    p = find_plan(cs, pid)
    if not p: return err(400, "未知签派单 %s（呼号 %s）", pid, cs)
    if p["status"] == "landed": return err(409, "该签派单已提交过 PIREP")
    if not type_ok(p, t): return err(403, "机型 %s 不在放行机型 %s 内", t, "/".join(p["allowed_types"]))
    path = os.path.join(A.state, "pireps.jsonl")
    with LOCK:
        try:
            with open(path, encoding="utf-8") as f: n = sum(1 for line in f if line.strip()) + 1
        except OSError: n = 1
        rec = dict(b, id=n, received_at=time.strftime("%Y-%m-%d %H:%M:%S", time.gmtime()))
        with open(path, "a", encoding="utf-8") as f: f.write(json.dumps(rec, ensure_ascii=False) + "\n")
        set_plan(pid, status="landed", pirep_id=n)
    return 200, {"ok": True, "id": n}

@api("POST", "/api/voice/token")
def voice_token(q, b):
    cs, pw = str(b.get("callsign") or "").strip().upper(), str(b.get("password") or "")
    acc = next((a for a in D["accounts"] if a["callsign"] == cs), None)
    if not acc or not secrets.compare_digest(acc["password"].encode(), pw.encode()):
        return err(401, "呼号或口令不正确")
    if acc["suspended"]: return err(403, "该呼号已被停飞，不能使用语音")
    return 200, {"token": secrets.token_hex(16), "expires_in": 300}

@api("GET", "/api/ctrl/voice/resolve")
def voice_resolve(q, b):
    try: fq = "%.3f" % float(q.get("freq", ""))
    except ValueError: return fail("频率格式不正确", freq=q.get("freq", ""))
    seats = [s for s in D["seats"] if "%.3f" % float(s["freq"]) == fq]
    if not seats: return fail("该频率上没有管制席位", freq=fq)
    try: pos = (float(q["lat"]), float(q["lon"]))
    except (KeyError, ValueError): pos = None
    cands = []  # (not covering, km, seat); without a position every seat counts, distance -1
    for s in seats:
        d = nm(pos, (s["lat"], s["lon"])) * 1.852 if pos else -1
        fir = s.get("boundary") == "FIR"
        cands.append((bool(pos) and not (in_poly(*pos, s["fir"]) if fir else d <= s["radiusKm"]), d, s))
    cands.sort(key=lambda c: c[:2])
    miss, d, s = cands[0]
    if miss: return fail("不在该频率席位的覆盖范围内（最近 %d km）" % round(d), freq=fq)
    ch = s["channel"] or s["callsign"] + " " + fq
    r = {"ok": True, "freq": fq, "channel": ch, "url": "mumble://voice.rentatra.com/" + quote(ch),
         "seat": {"callsign": s["callsign"], "realname": s["realname"], "boundary": s.get("boundary", "radius")},
         "candidates": [dict(callsign=c[2]["callsign"], distanceKm=round(c[1]), covers=not c[0],
                             **{k: v for k, v in c[2].items() if k == "radiusKm"}) for c in cands]}
    if pos: r["distanceKm"] = round(d)
    return 200, r

@api("GET", "/api/route/query")
def route_query(q, b):
    dep, arr = (q.get("dep") or "").strip().upper(), (q.get("arr") or "").strip().upper()
    ap, fx = D["airports"], D["fixes"]
    for code in (dep, arr):
        if code not in ap: return fail("未知机场 %s" % (code or "(空)"))
    if dep == arr: return fail("出发与到达机场相同")
    a, z = ((ap[c]["lat"], ap[c]["lon"]) for c in (dep, arr))
    s, t = (min(fx, key=lambda f: nm(p, fx[f])) for p in (a, z))  # fixes nearest the airports
    adj = {}  # airway segments are usable both ways
    for aw, f1, f2 in D["airways"]:
        adj.setdefault(f1, []).append((f2, aw)); adj.setdefault(f2, []).append((f1, aw))
    dist, prev, heap = {s: 0.0}, {s: (None, "DCT")}, [(0.0, s)]
    while heap:  # Dijkstra, edge weight = great-circle NM
        d, f = heapq.heappop(heap)
        if f == t: break
        if d > dist[f]: continue
        for g, aw in adj.get(f, []):
            if d + nm(fx[f], fx[g]) < dist.get(g, float("inf")):
                dist[g], prev[g] = d + nm(fx[f], fx[g]), (f, aw)
                heapq.heappush(heap, (dist[g], g))
    if t not in dist: return fail("航路网中 %s 与 %s 不连通" % (s, t))
    path, f = [], t
    while f: path.append((f, prev[f][1])); f = prev[f][0]
    path.reverse()
    route, airways = [s], []
    for f, via in path[1:]:  # fix airway fix ..., consecutive segments of one airway collapsed
        if airways and airways[-1] == via: route[-1] = f
        else: airways.append(via); route += [via, f]
    apt = lambda c: {k: ap[c][k] for k in ("name", "lat", "lon", "elev")}
    return 200, {"ok": True, "dep": apt(dep), "arr": apt(arr), "gcNm": round(nm(a, z), 1),
                 "routeNm": round(nm(a, fx[s]) + dist[t] + nm(fx[t], z), 1),
                 "route": " ".join(route), "source": "stand-in airway table", "airways": airways,
                 "points": [{"id": f, "lat": fx[f][0], "lon": fx[f][1], "via": via} for f, via in path]}

@api("GET", "/api/voice/state")
def voice_state(q, b):
    try:
        with ICE["lock"]:
            if ICE["comm"] is None:  # once, on first use
                import Ice
                Ice.loadSlice("-I/usr/share/ice/slice /usr/share/slice/Murmur.ice")
                ICE["comm"] = Ice.initialize(["--Ice.Default.InvocationTimeout=3000",
                                              "--Ice.Override.ConnectTimeout=2000"])
            if ICE["srv"] is None:
                import Murmur
                meta = Murmur.MetaPrx.checkedCast(ICE["comm"].stringToProxy(A.ice))
                ICE["srv"] = meta and meta.getServer(1)
            srv = ICE["srv"]
        if not srv: raise RuntimeError("virtual server 1 not found")
        users = [{"name": u.name, "session": u.session, "channel": u.channel} for u in srv.getUsers().values()]
    except Exception as e:  # unreachable, not booted, Ice missing ...
        ICE["srv"] = None
        return 503, {"error": "语音服务器不可达: %s" % (" ".join(str(e).split()) or type(e).__name__)}
    return 200, {"users": users}

class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        print("%s %s" % (self.address_string(), fmt % args), flush=True)

    def answer(self, method):
        u = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(u.query).items()}
        fn = ROUTES.get((method, u.path.rstrip("/")))
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n) if n > 0 else b""
        try:
            b = json.loads(raw.decode("utf-8")) if raw.strip() else {}
            if not isinstance(b, dict): raise ValueError("not an object")
        except ValueError as e:
            b, code, body = None, 400, {"error": "请求体不是合法 JSON: %s" % e}
        try:
            if b is not None: code, body = fn(q, b) if fn else (404, {"error": "not found"})
        except Exception as e:
            code, body = 500, {"error": "%s: %s" % (type(e).__name__, e)}
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        for k, v in (("Content-Type", "application/json; charset=utf-8"), ("Transfer-Encoding", "chunked"),
                     ("Connection", "close")): self.send_header(k, v)
        self.end_headers()
        # streamed as a JSON encoder produces it: a chunk up to each closing brace, each its own write
        for part in filter(None, re.split(rb"(?<=})", data)):
            self.wfile.write(b"%x\r\n%s\r\n" % (len(part), part))
        self.wfile.write(b"0\r\n\r\n")
        self.close_connection = True

    def do_GET(self): self.answer("GET")
    def do_POST(self): self.answer("POST")

class Server(ThreadingHTTPServer):
    daemon_threads = True

    def shutdown_request(self, req):  # TLS close_notify first: the client reads until a clean end
        try: req.settimeout(2); req.unwrap()
        except (OSError, ValueError): pass
        self.close_request(req)

def main():
    global A, D
    ap = argparse.ArgumentParser()
    for o in ("--data", "--cert", "--key", "--state"): ap.add_argument(o, required=True)
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--ice", default="Meta:tcp -h 127.0.0.1 -p 6502")  # voice server's Ice proxy
    A = ap.parse_args()
    with open(A.data, encoding="utf-8") as f: D = json.load(f)
    os.makedirs(A.state, exist_ok=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.minimum_version = ssl.TLSVersion.TLSv1_2  # the client (Mono) speaks TLS 1.2 only
    ctx.load_cert_chain(A.cert, A.key)
    srv = Server((A.host, A.port), Handler)
    # handshake on the handler thread's first read, so a slow client cannot block accept()
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    print("api stand-in on https://%s:%d, state in %s" % (A.host, A.port, A.state), flush=True)
    try: srv.serve_forever()
    except KeyboardInterrupt: pass

if __name__ == "__main__":
    main()
