#!/usr/bin/env bash
# Installs what is missing, builds the program, the tests and the device stand-in's preload
# library, then runs the tests under Mono on a virtual screen.
# `bash tests/run.sh install` only installs.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=()
for pkg in mono-complete xvfb gcc; do
    dpkg -s "$pkg" >/dev/null 2>&1 || missing+=("$pkg")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
[ "${1:-}" = install ] && exit 0

out=tests/bin/Release/net48
dotnet build tests/Dip2Tool.Tests.csproj -c Release -nologo -v q
gcc -shared -fPIC -O2 -o "$out/libptyfix.so" stubs/ptyfix.c -ldl
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
LD_PRELOAD="$PWD/$out/libptyfix.so" xvfb-run -a mono "$runner" "$out/Dip2Tool.Tests.dll" -parallel none
