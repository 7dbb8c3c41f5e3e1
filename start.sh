#!/usr/bin/env bash
# Starts the app on the stand-in phone (host/), with the sign-in server stand-in (stubs/AuthServer)
# on 127.0.0.1:$AUTH_PORT (default 5087); the server stops when the phone quits.
set -euo pipefail
cd "$(dirname "$0")"
port=${AUTH_PORT:-5087}
dotnet build BelmeRen.sln -nologo -v q >&2
dotnet stubs/AuthServer/bin/Debug/net10.0/BelmeRen.AuthServer.dll --urls "http://127.0.0.1:$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 50); do
  (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
  sleep 0.2
done
BELMEREN_AUTH_URL="http://127.0.0.1:$port" dotnet host/bin/Debug/net10.0/BelmeRen.Host.dll
