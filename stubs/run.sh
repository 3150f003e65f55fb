#!/usr/bin/env bash
# Runs a command against the stand-in for Dropbox's servers: builds the solution, starts stubs/DropboxServer on a
# loopback port, points .NET's HTTPS proxy and trusted roots at it, and exits with the command's status.
set -u
cd "$(dirname "$0")/.."
dotnet build || exit 1
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
pem=$(mktemp -d)/dropbox.pem
dotnet stubs/DropboxServer/bin/Debug/net10.0/DropboxServer.dll "$port" "$pem" &
server=$!
for _ in $(seq 100); do [ -s "$pem" ] && break; sleep 0.1; done
HTTPS_PROXY=http://127.0.0.1:$port SSL_CERT_FILE=$pem "$@"
status=$?
kill "$server"
rm -rf "$(dirname "$pem")"
exit $status
