#!/usr/bin/env bash
# Starts the detector stand-in (stubs/Detector) behind a pseudo-terminal linked at PORT, for
# Product.Open(PORT, 38400, 0). Without a VERSION and BANDS the stand-in uses its defaults.
#   stubs/detector.sh PORT [VERSION [BAND ...]]
set -euo pipefail
port=$1
shift
dir=$(cd "$(dirname "$0")" && pwd)
exec socat pty,raw,echo=0,link="$port" EXEC:"mono $dir/Detector/bin/Debug/net48/Detector.exe${*:+ $*}"
