#!/usr/bin/env bash
# Builds and starts the host stand-in (arguments are passed on, e.g. --list).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/Host/Host.csproj -nologo -v q
export MONO_IOMAP=all
exec mono stubs/Host/bin/Debug/net48/Host.exe "$@"
