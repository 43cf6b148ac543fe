#!/usr/bin/env bash
# Builds the launcher into build/ (ChronicleLauncher.exe, run with Mono) and the stand-ins named in
# the README beside it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ChronicleLauncher.csproj -c Release -o build -nologo -v q
