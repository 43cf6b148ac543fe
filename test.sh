#!/usr/bin/env bash
# The README's test command: builds, then runs the launcher's self-test under Xvfb with the DPAPI
# stand-in loaded, writing its report to $1 (default build/self-test.json). Exits non-zero when a
# check fails.
set -euo pipefail
cd "$(dirname "$0")"
report=$(realpath -m "${1:-build/self-test.json}")
./build.sh
cd build
LD_LIBRARY_PATH="$PWD" LD_PRELOAD="$PWD/libcrypt32.so" CHRONICLE_FALLBACK_API_BASE=https://auth-fallback.example \
  xvfb-run -a -s "-screen 0 1920x1080x24" mono ChronicleLauncher.exe --self-test "$report"
