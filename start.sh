#!/usr/bin/env bash
# Starts the launcher against the stand-ins in stubs/: builds (./build.sh), runs stubs/setup.sh
# (as root, through sudo when needed), starts the HTTPS stand-in stubs/server.py on the data
# folder, and runs build/ChronicleLauncher.exe under Mono with the DPAPI stand-in
# (build/libcrypt32.so), powershell.exe from stubs/ on PATH and the sign-in fallback base on
# https://auth-fallback.example; all of it under Xvfb when $DISPLAY is empty. The server stops once
# the launcher, and a launcher that a self-update started again, have exited. Arguments are passed
# on to the launcher. PowerShell 7.6.10 for stubs/powershell.exe (NuGet's .NET tool) is installed
# into build/pwsh/ when it is missing.
#
# Data folder: $CHRONICLE_STUB_DATA, default ./stub-data. The server serves
# <data>/<host>/<path> and keeps accounts in <data>/accounts.json; logs (server.log)
# go to $CHRONICLE_STUB_LOG, default <data>/logs. A sample news.json is created when absent.
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1920x1080x24" "$root/start.sh" "$@"; fi
data=$(realpath -m "${CHRONICLE_STUB_DATA:-stub-data}")
export CHRONICLE_STUB_LOG=${CHRONICLE_STUB_LOG:-$data/logs}
sudo=""
[ "$(id -u)" = 0 ] || sudo=sudo

./build.sh
[ -x build/pwsh/pwsh ] || dotnet tool install --tool-path build/pwsh PowerShell --version 7.6.10
$sudo stubs/setup.sh

news="$data/download.chronicle.example/launcher/news.json"
if [ ! -f "$news" ]; then
    mkdir -p "$(dirname "$news")"
    cat > "$news" <<'JSON'
{"items":[
 {"category":"notice","date":"2026-12-09","title":"本地替身服务器：这条公告来自 stub-data","url":"https://chronicle.example/news"},
 {"category":"event","date":"2026-12-01","title":"替身公告示例（活动）","url":"https://chronicle.example/news"}
]}
JSON
fi
mkdir -p "$CHRONICLE_STUB_LOG"

$sudo python3 stubs/server.py /var/lib/chronicle-stubs/server.crt /var/lib/chronicle-stubs/server.key "$data" \
    > "$CHRONICLE_STUB_LOG/server.log" 2>&1 &
server=$!
trap 'kill "$server" 2>/dev/null; wait "$server" 2>/dev/null || true' EXIT
# The server prints "serving" once it listens; it exits at once when port 443 is taken.
until grep -q '^serving' "$CHRONICLE_STUB_LOG/server.log"; do
    if ! kill -0 "$server" 2>/dev/null; then
        echo "start.sh: the stand-in server did not start (is port 443 in use?):" >&2
        cat "$CHRONICLE_STUB_LOG/server.log" >&2
        exit 1
    fi
    sleep 0.2
done

export PATH="$root/stubs:$PATH"
export CHRONICLE_FALLBACK_API_BASE=https://auth-fallback.example
status=0
env LD_LIBRARY_PATH="$root/build" LD_PRELOAD="$root/build/libcrypt32.so" mono "$root/build/ChronicleLauncher.exe" "$@" || status=$?
# A launcher self-update runs stubs/powershell.exe, which starts the new launcher from build/ once
# this one has exited; the server and the display stay until those have ended too.
while pgrep -f "$root/(stubs|build)/" >/dev/null; do sleep 1; done
exit "$status"
