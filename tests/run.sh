#!/usr/bin/env bash
# Builds everything, starts the service stand-in on a free port, runs all tests against it, stops it.
set -e
cd "$(dirname "$0")/.."
dotnet build
log=$(mktemp)
dotnet stubs/MelnovexService/bin/Debug/net10.0/MelnovexService.dll --urls http://127.0.0.1:0 > "$log" 2>&1 &
service=$!
trap 'kill $service' EXIT
for i in $(seq 100); do
  url=$(grep -o -m 1 'http://127.0.0.1:[0-9]*' "$log") && break
  sleep 0.2
done
export MELNOVEX_URL="$url/" PUSHER_URL="${url/http/ws}"
xvfb-run -a dotnet test --no-build
