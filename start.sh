#!/usr/bin/env bash
# Builds, starts the services stand-in on a free local port, points the add-ins at it, and starts
# the host stand-in (arguments are passed on; see ./start.sh --help).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Program.sln -nologo -v q >&2
export MONO_IOMAP=all
settings=$(mktemp)
mono stubs/Services/bin/Debug/net48/Services.exe "${SERVICES_PORT:-0}" > "$settings" &
services=$!
trap 'kill $services 2>/dev/null; rm -f "$settings"' EXIT
for _ in $(seq 50); do grep -q KICKAPIURL "$settings" && break; sleep 0.2; done
set -a; . "$settings"; set +a
mono stubs/Host/bin/Debug/net48/Host.exe "$@"
