#!/bin/sh
# Starts stubs/Servers on loopback (sign-in, Graph calendar seeded from stubs/Servers/seed.json, refusing backend)
# and the app on the stand-in device (stubs/Android), pointed at them. Usage: sh stubs/start.sh [PORT]
set -e
cd "$(dirname "$0")/.."
port=${1:-5080}
dotnet build stubs/Servers -v q -nologo >&2
dotnet build src -p:AndroidStandIn=true -v q -nologo >&2
dotnet run --project stubs/Servers --no-build -- --urls "http://127.0.0.1:$port" --seed "$PWD/stubs/Servers/seed.json" &
trap 'kill $! 2>/dev/null' EXIT
export ROOMBADGE_API_URL="http://127.0.0.1:$port/api" ROOMBADGE_LOGIN_URL="http://127.0.0.1:$port" ROOMBADGE_GRAPH_URL="http://127.0.0.1:$port"
sleep 2
dotnet run --project src -p:AndroidStandIn=true --no-build
