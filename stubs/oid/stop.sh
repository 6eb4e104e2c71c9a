#!/usr/bin/env bash
# Stops the OID repository stand-in that start.sh started and removes its run/ folder.
here=$(cd "$(dirname "$0")" && pwd)
[ -f "$here/run/pid" ] && kill "$(cat "$here/run/pid")" 2>/dev/null
rm -rf "$here/run"
exit 0
