#!/usr/bin/env bash
# Starts the game: the server stand-in on 127.0.0.1, then the game with the proxy setting (http_proxy) pointing at it.
set -euo pipefail
cd "$(dirname "$0")"
PORT="${PORT:-5080}"
dotnet build Program.sln -v q -nologo
dotnet stubs/BookServer/bin/Debug/net10.0/BookServer.dll --urls "http://127.0.0.1:$PORT" > /tmp/bookserver.log 2>&1 &
SERVER=$!
trap 'kill $SERVER' EXIT
sleep 2
http_proxy="http://127.0.0.1:$PORT" dotnet example/bin/Debug/net10.0/Example.dll
