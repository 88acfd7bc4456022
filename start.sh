#!/usr/bin/env bash
# Starts the stand-ins, builds and opens RenteVel (under Xvfb when no display is set).
set -euo pipefail
cd "$(dirname "$0")"
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
$sudo stubs/start
dotnet build src/RenteVel.csproj
export BROWSER="$PWD/stubs/browser"
export WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS="$(cat stubs/data/webview2-arguments)"
cd src/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then exec mono RenteVel.exe "$@"; else exec xvfb-run -a -s "-screen 0 1600x1000x24" mono RenteVel.exe "$@"; fi
