#!/usr/bin/env bash
# Starts Dip2Tool with the device stand-in from stubs/ on /dev/ttyUSB0: sensors 1 and 3.
# The stand-in prints every frame here; type `reset N` to restart sensor N into its bootloader.
set -euo pipefail
cd "$(dirname "$0")"
bash tests/run.sh install
out=src/bin/Release/net48
dotnet build src/Dip2Tool.csproj -c Release -nologo -v q
gcc -shared -fPIC -O2 -o "$out/libptyfix.so" stubs/ptyfix.c -ldl
run=(mono "$out/Dip2Tool.exe")
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a "${run[@]}")
( until [ -e /dev/ttyUSB0 ]; do sleep 0.1; done
  LD_PRELOAD="$PWD/$out/libptyfix.so" "${run[@]}" || true
  kill $$ ) &
exec python3 stubs/dip2_line.py --link /dev/ttyUSB0 --addr 1 3
