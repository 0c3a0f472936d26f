#!/usr/bin/env bash
# Starts the local stand-ins (SMTP sink, messaging providers, storage) in the background on
# 127.0.0.1, installing their npm packages first if needed. Pids go to data/<name>.pid, output
# to data/<name>.log. Ports come from STUB_SMTP_PORT, STUB_MSG_PORT, STUB_STORAGE_PORT.
set -euo pipefail
cd "$(dirname "$0")"
DATA_DIR="${STUB_DATA_DIR:-$PWD/data}"
export STUB_DATA_DIR="$DATA_DIR"
mkdir -p "$DATA_DIR"

if [ ! -d node_modules/smtp-server ] || [ ! -d node_modules/qrcode ]; then
  npm ci --no-audit --no-fund --loglevel=error
fi

start() { # name script port
  local name=$1 script=$2 port=$3 pidfile="$DATA_DIR/$1.pid"
  if [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
    echo "$name already running (pid $(cat "$pidfile"))"
  else
    nohup node "$script" >"$DATA_DIR/$name.log" 2>&1 &
    echo $! >"$pidfile"
  fi
  for _ in $(seq 1 50); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
      echo "$name listening on 127.0.0.1:$port (pid $(cat "$pidfile"))"
      return 0
    fi
    if ! kill -0 "$(cat "$pidfile")" 2>/dev/null; then break; fi
    sleep 0.2
  done
  echo "$name did not start; see $DATA_DIR/$name.log:" >&2
  cat "$DATA_DIR/$name.log" >&2 || true
  return 1
}

start smtp-sink smtp-sink.js "${STUB_SMTP_PORT:-2525}"
start messaging messaging-server.js "${STUB_MSG_PORT:-3000}"
start storage storage-server.js "${STUB_STORAGE_PORT:-5050}"
