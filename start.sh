#!/usr/bin/env bash
# Starts the program: builds it (with the OpenAI stand-in and the Explorer stand-in) when a build is
# missing, starts the OpenAI stand-in on 127.0.0.1:5055 (the port in the program's appsettings.json),
# puts the Explorer stand-in's explorer.exe on PATH, starts Xvfb when no DISPLAY is set, and runs the
# program with Mono. The stand-in (and Xvfb) stop when the program ends.
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
port=5055
app="$root/LanraraaiSemanticSearch/bin/Debug/net48/LanraraaiSemanticSearch.exe"
standin="$root/stubs/OpenAIStandIn/bin/Debug/net10.0/OpenAIStandIn.dll"
explorer_dir="$root/stubs/Explorer/bin/Debug/net48"

[ -f "$app" ] || dotnet build LanraraaiSemanticSearch/LanraraaiSemanticSearch.csproj
[ -f "$standin" ] || dotnet build stubs/OpenAIStandIn/OpenAIStandIn.csproj
[ -f "$explorer_dir/explorer.exe" ] || dotnet build stubs/Explorer/Explorer.csproj

pids=()
cleanup() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; }
trap cleanup EXIT

if ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  dotnet "$standin" "$port" &
  pids+=($!)
  for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.1; done
fi

if [ -z "${DISPLAY:-}" ]; then
  n=99
  while [ -e "/tmp/.X$n-lock" ] || [ -e "/tmp/.X11-unix/X$n" ]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 1280x1024x24 >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=":$n"
  for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
  echo "No display was set: the program runs on the virtual display $DISPLAY (Xvfb)."
fi

export PATH="$explorer_dir:$PATH"
export FONTCONFIG_FILE="$root/LanraraaiSemanticSearch/fonts.conf"
cd "$(dirname "$app")"
mono "$app"
