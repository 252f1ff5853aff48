#!/usr/bin/env bash
# Builds the solution, starts the relay stand-in on a free loopback port, and runs the tests
# under Mono and Xvfb against it; exits with the test runner's status.
set -eu
cd "$(dirname "$0")"
dotnet build QuariRia.sln -c Release
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
home=$(mktemp -d)
dotnet stubs/Relay/bin/Release/net10.0/Relay.dll "$port" 1.0.0.1 &
relay=$!
for attempt in $(seq 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.2
done
status=0
QUARIRIA_SERVER="ws://127.0.0.1:$port/independent/ws" QUARIRIA_UPDATES="http://127.0.0.1:$port/downloads/windows-latest.json" \
    XDG_DATA_HOME="$home" XDG_CONFIG_HOME="$home" \
    xvfb-run -a -s "-screen 0 1280x800x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/QuariRia.Tests/bin/Release/net48/QuariRia.Tests.dll || status=$?
kill "$relay"
rm -rf "$home"
exit $status
