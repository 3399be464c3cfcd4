#!/bin/sh
# Stand-in for the OnlineSIM server: installs socket.io (npm ci) if missing, then starts server.js with the given arguments.
cd "$(dirname "$0")" || exit 1
[ -d node_modules ] || npm ci --no-audit --no-fund || exit 1
exec node server.js "$@"
