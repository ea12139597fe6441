#!/usr/bin/env bash
# Starts (or stops) the stand-ins for the outside servers: the stand-in CA and server certificate,
# /etc/hosts lines for the four built-in host names, the FSD stand-in (6810), the API stand-in (443)
# and Debian's mumble-server (64738, Ice on 6502) with a channel per seat. Usage: servers.sh start|stop
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=$(dirname "$here")/run
py=/usr/bin/python3
hosts="fsd.rentatra.com voice.rentatra.com hub.rentatra.com map.rentatra.com"

stop() {
    for p in "$run"/pids/*.pid; do
        [ -f "$p" ] && kill "$(cat "$p")" 2>/dev/null || true
        rm -f "$p"
    done
    sleep 0.5
}

wait_port() {
    for _ in $(seq 1 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "port $1 did not open" >&2
    return 1
}

start() {
    stop
    # the API and voice stand-ins start from data.json each time
    rm -rf "$run/api" "$run/murmur/murmur.sqlite"
    mkdir -p "$run/ca" "$run/pids" "$run/logs" "$run/api" "$run/murmur"
    cd "$run/ca"
    if [ ! -f server.crt ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout ca.key -out ca.crt \
            -subj "/CN=Rentatra Stand-in CA" 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=fsd.rentatra.com" 2>/dev/null
        printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' \
            "$(for h in $hosts; do printf 'DNS:%s,' "$h"; done | sed 's/,$//')" > san.ext
        openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 \
            -extfile san.ext -out server.crt 2>/dev/null
    fi
    grep -q "fsd.rentatra.com" /etc/hosts || echo "127.0.0.1 $hosts" >> /etc/hosts

    "$py" "$here/fsd_server.py" --data "$here/data.json" --cert server.crt --key server.key \
        > "$run/logs/fsd.log" 2>&1 & echo $! > "$run/pids/fsd.pid"
    "$py" "$here/api_server.py" --data "$here/data.json" --cert server.crt --key server.key \
        --state "$run/api" --port 443 --host 127.0.0.1 > "$run/logs/api.log" 2>&1 & echo $! > "$run/pids/api.pid"

    # murmurd started as root drops to the mumble-server user: its folder must be writable by it
    cp server.crt server.key "$run/murmur/"
    cat > "$run/murmur/murmur.ini" <<INI
database=$run/murmur/murmur.sqlite
ice="tcp -h 127.0.0.1 -p 6502"
host=127.0.0.1
port=64738
sslCert=$run/murmur/server.crt
sslKey=$run/murmur/server.key
uname=mumble-server
logfile=$run/murmur/murmur.log
users=100
bandwidth=72000
opusthreshold=0
autobanAttempts=0
INI
    chown -R mumble-server "$run/murmur"
    murmurd -fg -ini "$run/murmur/murmur.ini" > "$run/logs/murmur.log" 2>&1 & echo $! > "$run/pids/murmur.pid"
    wait_port 6810 && wait_port 443 && wait_port 64738
    "$py" "$here/voice_channels.py" "$here/data.json" >> "$run/logs/murmur.log" 2>&1
    echo "stand-ins up: FSD 6810, API 443, voice 64738 (logs in $run/logs)"
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
