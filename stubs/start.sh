#!/usr/bin/env bash
# Start script: runs the program against the simulated chip instead of hardware. It builds the
# serial shim and the programs if missing, makes the pseudo-terminal pair /dev/ttyUSB9 <->
# /tmp/ttyUSB9.dev, starts the simulated chip on the device end, then the program under Mono.
# Usage: bash stubs/start.sh [target-file]
# SIM_OPTIONS presets option words of the simulated chip (hex), e.g. SIM_OPTIONS="LOCK=1 PCROP_EN=1".
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
SHIM="$ROOT/stubs/libserialshim.so"
EXE="$ROOT/src/bin/Debug/net48/GARLATIX.exe"
SIM="$ROOT/stubs/SimChip/bin/Debug/net48/SimChip.exe"
PORT=/dev/ttyUSB9
DEV=/tmp/ttyUSB9.dev

[ -f "$SHIM" ] || gcc -shared -fPIC -O2 -o "$SHIM" "$ROOT/stubs/serialshim.c" -ldl
dotnet build "$ROOT/src/GARLATIX.csproj" -c Debug -v q -nologo
dotnet build "$ROOT/stubs/SimChip/SimChip.csproj" -c Debug -v q -nologo

SOCAT_PID=
SIM_PID=
cleanup()
{
    [ -n "$SIM_PID" ] && kill "$SIM_PID" 2>/dev/null || true
    [ -n "$SOCAT_PID" ] && kill "$SOCAT_PID" 2>/dev/null || true
    wait 2>/dev/null || true
    rm -f "$PORT" "$DEV"
}
trap cleanup EXIT

rm -f "$PORT" "$DEV"
socat -d -d pty,raw,echo=0,link=$PORT pty,raw,echo=0,link=$DEV 2>/tmp/ttyUSB9.socat.log &
SOCAT_PID=$!
for _ in $(seq 50); do
    [ -e "$PORT" ] && [ -e "$DEV" ] && break
    sleep 0.1
done
if [ ! -e "$PORT" ] || [ ! -e "$DEV" ]; then
    echo "socat did not make $PORT and $DEV (see /tmp/ttyUSB9.socat.log)" >&2
    exit 1
fi

mono "$SIM" "$DEV" ${SIM_OPTIONS:-} &
SIM_PID=$!

if [ -n "${DISPLAY:-}" ]; then
    MONO_IOMAP=all LD_PRELOAD="$SHIM" mono "$EXE" "$@"
else
    xvfb-run -a -s "-screen 0 1280x1024x24" env MONO_IOMAP=all LD_PRELOAD="$SHIM" mono "$EXE" "$@"
fi
