#!/usr/bin/env bash
# Stops the stand-ins that start.sh started, by the pids in data/<name>.pid.
set -uo pipefail
cd "$(dirname "$0")"
DATA_DIR="${STUB_DATA_DIR:-$PWD/data}"
for name in smtp-sink messaging storage; do
  pidfile="$DATA_DIR/$name.pid"
  [ -f "$pidfile" ] || continue
  pid=$(cat "$pidfile")
  if kill -0 "$pid" 2>/dev/null; then
    kill "$pid"
    for _ in $(seq 1 25); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
    echo "stopped $name (pid $pid)"
  fi
  rm -f "$pidfile"
done
