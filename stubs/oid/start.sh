#!/usr/bin/env bash
# Starts the OID repository stand-in (server.py, 127.0.0.1:8731) in the background, keeping its
# pid in run/ (removed by stop.sh), and waits until it answers. Does nothing if it already runs.
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$here/run"
if [ -f "$here/run/pid" ] && kill -0 "$(cat "$here/run/pid")" 2>/dev/null; then exit 0; fi
python3 "$here/server.py" >"$here/run/log" 2>&1 &
echo $! >"$here/run/pid"
for _ in $(seq 50); do
    (exec 3<>/dev/tcp/127.0.0.1/8731) 2>/dev/null && exit 0
    sleep 0.1
done
echo "OID stand-in did not start: $(cat "$here/run/log")" >&2
exit 1
