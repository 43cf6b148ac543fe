#!/usr/bin/env bash
# Builds the launcher into build/ (ChronicleLauncher.exe, run with Mono) and the stand-ins named in
# the README beside it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ChronicleLauncher.csproj -c Release -o build -nologo -v q
# Game and VC++ runtime installer stand-in (build/GameStandIn.exe).
dotnet build stubs/GameStandIn.csproj -c Release -o build -nologo -v q
# Windows DPAPI stand-in (build/libcrypt32.so), linked against Debian's libcrypto.
gcc -shared -fPIC -O2 -Wall -Wextra -o build/libcrypt32.so stubs/crypt32.c -lcrypto
