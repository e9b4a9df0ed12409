#!/usr/bin/env bash
# Builds everything, starts the panel stand-in (stubs/PanelServer) on a free loopback port, runs
# the tests against it with stubs/ on PATH (for the msiexec stand-in), and stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ElneZo.SupportAssist.slnx

run="$PWD/.test-run"
rm -rf "$run"
mkdir -p "$run/downloads"
dotnet stubs/PanelServer/bin/Debug/net10.0/PanelServer.dll \
  --CertPath "$run/panel-cert.pem" --UrlFile "$run/panel-url" \
  --DownloadsDir "$run/downloads" --EventsFile "$run/update-events.log" > "$run/panel.log" 2>&1 &
panel_pid=$!
trap 'kill "$panel_pid" 2>/dev/null; wait "$panel_pid" 2>/dev/null || true' EXIT
for _ in $(seq 1 120); do
  [ -s "$run/panel-url" ] && break
  kill -0 "$panel_pid" 2>/dev/null || { cat "$run/panel.log"; exit 1; }
  sleep 0.5
done
[ -s "$run/panel-url" ] || { echo "panel stand-in did not start"; cat "$run/panel.log"; exit 1; }

export PANEL_URL="$(cat "$run/panel-url")"
export PANEL_DOWNLOADS="$run/downloads"
export PANEL_EVENTS="$run/update-events.log"
export SSL_CERT_FILE="$run/panel-cert.pem"
export MSIEXEC_LOG="$run/msiexec.log"
export PATH="$PWD/stubs:$PATH"
dotnet test ElneZo.SupportAssist.slnx --no-build
