#!/usr/bin/env bash
# README command (a): installs what is missing (Debian packages; NuGet packages by restore), builds
# the client and runs the tests on the stand-ins, which it starts and stops again.
set -eu
top=$(cd "$(dirname "$0")" && pwd)
need="mono-complete xvfb xauth fonts-wqy-microhei openssl mumble-server python3-zeroc-ice zeroc-ice-slice"
missing=$(for p in $need; do dpkg -s "$p" > /dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q --no-install-recommends $missing
fi
dotnet build "$top/src/PilotClient.csproj" -nologo
"$top/stubs/servers.sh" start
trap '"$top/stubs/servers.sh" stop' EXIT
# The tests run from inside a stand-in X-Plane folder, as the client does (see the tests' .csproj).
server=$top/run/test-xplane/Resources/plugins/Rentatra_Plugin/server
mkdir -p "$server" && cp -r "$top/stubs/xplane/." "$top/run/test-xplane/"
cp "$top/run/ca/ca.crt" "$server/rentatra-ca.crt"
xvfb-run -a -s "-screen 0 1280x1024x24" dotnet test "$top/tests/PilotClient.Tests" -nologo
