#!/usr/bin/env bash
# README command (b): starts the stand-ins, copies the stand-in X-Plane folder to run/xplane once,
# installs the built client into its plugin's server/ folder and starts it there (on $DISPLAY, else
# on an Xvfb of its own). Everything is left running; `stubs/servers.sh stop` ends it all.
set -eu
top=$(cd "$(dirname "$0")" && pwd)
run=$top/run
"$top/stubs/servers.sh" start
dotnet build "$top/src/PilotClient.csproj" -c Release -o "$run/build" -nologo -v q
[ -d "$run/xplane" ] || cp -r "$top/stubs/xplane" "$run/xplane"  # kept, like an X-Plane install
server=$run/xplane/Resources/plugins/Rentatra_Plugin/server
mkdir -p "$server"
cp -r "$run/build/." "$server/"
cp "$run/ca/ca.crt" "$server/rentatra-ca.crt"
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x1024x24 > "$run/logs/xvfb.log" 2>&1 & echo $! > "$run/pids/xvfb.pid"
    export DISPLAY=:99
    sleep 1
fi
cd "$server"
mono PilotClient.exe > "$run/logs/client.log" 2>&1 & echo $! > "$run/pids/client.pid"
echo "client started on DISPLAY=$DISPLAY from $server (log: $server/pilot_client.log)"
