#!/usr/bin/env bash
# Starts the web application: writes the registry values an installation writes, starts
# fastcgi-mono-server4 on this folder and nginx (nginx.conf) in front of it.
# Usage: bash start-ui.sh [stop]
set -euo pipefail
app="$(cd "$(dirname "$0")" && pwd)"
run="$app/run"

if [ "${1:-}" = "stop" ]; then
  [ -f "$run/nginx.pid" ] && nginx -p "$app/" -c nginx.conf -s stop || true
  [ -f "$run/fastcgi.pid" ] && kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true
  rm -f "$run/fastcgi.pid"
  exit 0
fi

missing=""
for p in mono-complete mono-fastcgi-server4 nginx-light; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $missing
fi
[ -f "$app/bin/LANDETRO.Directory.UI.dll" ] || bash "$app/../build.sh" --no-test

# The values an installation writes (Mono's registry is real).
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\LANDETRO\Directory", "Build", "2015.1.0"); Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\LANDETRO\Directory\Config", "Language", "en");'

mkdir -p "$run"
export MONO_IOMAP=all
nohup fastcgi-mono-server4 /applications=/:"$app" /socket=tcp:127.0.0.1:58190 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -p "$app/" -c nginx.conf
echo "LANDETRO Directory UI: http://localhost:58180/ (bash start-ui.sh stop stops it)"
