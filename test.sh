#!/usr/bin/env bash
# Installs what is missing, builds, starts the stand-ins (stubs/start) and runs every test under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
missing=""
for package in mono-complete ca-certificates-mono xvfb chromium imagemagick xdg-utils curl; do
  dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
  $sudo apt-get update -q
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q $missing
fi
dotnet build RenteVel.sln
$sudo stubs/start
xvfb-run -a -s "-screen 0 1600x1000x24" dotnet test RenteVel.sln --no-build
