#!/usr/bin/env bash
# Builds everything, then runs every test with the pty shim (stubs/ptyshim.c) preloaded, so that
# Mono's SerialPort can open the stand-ins' pseudo-terminals.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build
LD_PRELOAD="$PWD/stubs/bin/ptyshim.so" dotnet test --no-build
