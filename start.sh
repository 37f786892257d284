#!/usr/bin/env bash
# Starts wellaDex as the Portasignatures link does (wellaDex.exe calvitra:<socket id>), here under
# Mono with the stand-ins of stubs/: demo certificates in the store, the OCSP/API stand-in server,
# and an Xvfb display (:99) when none is set.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -nologo -v q src/wellaDex/wellaDex.csproj >/dev/null
dotnet build -nologo -v q stubs/server/StandInServer.csproj >/dev/null
bash stubs/pki/issue-demo-certs.sh
mono stubs/server/bin/Debug/net48/StandInServer.exe stubs/pki &
trap 'kill %1' EXIT
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  [ -e /tmp/.X11-unix/X99 ] || { Xvfb :99 -screen 0 1024x768x24 >/dev/null 2>&1 & sleep 1; }
  echo "window on display :99"
fi
MONO_IOMAP=all http_proxy=http://127.0.0.1:18089 no_proxy=127.0.0.1,localhost \
  mono src/wellaDex/bin/Debug/net48/wellaDex.exe "$@"
