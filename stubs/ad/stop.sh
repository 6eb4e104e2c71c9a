#!/usr/bin/env bash
# Stops the Samba AD DC stand-in (stubs/ad/start.sh) and puts back resolv.conf and /etc/hosts.
here=$(cd "$(dirname "$0")" && pwd) run=$here/run
if pid=$(cat "$run/samba.pid" 2>/dev/null) && kill "$pid" 2>/dev/null; then
    for i in $(seq 20); do ps -o stat= -p "$pid" | grep -qv Z || break; sleep 0.5; done
fi
[ -f "$run/resolv.conf" ] && cat "$run/resolv.conf" >/etc/resolv.conf && rm "$run/resolv.conf"
grep -v ' dc1.corp.example ' /etc/hosts >"$run/hosts" && cat "$run/hosts" >/etc/hosts
exit 0
