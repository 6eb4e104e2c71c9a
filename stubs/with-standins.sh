#!/usr/bin/env bash
# Starts the stand-ins in stubs/ (Samba AD DC, OID repository), runs the given command with their
# settings, then stops them and exits with the command's code.
set -uo pipefail
here=$(cd "$(dirname "$0")" && pwd)
source "$here/env.sh"
bash "$here/ad/start.sh" || { bash "$here/ad/stop.sh"; exit 1; }
bash "$here/oid/start.sh" || { bash "$here/ad/stop.sh"; exit 1; }
"$@"
rc=$?
bash "$here/oid/stop.sh"
bash "$here/ad/stop.sh"
exit $rc
