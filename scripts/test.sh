#!/bin/bash
# Installs what is missing, starts the local servers, builds and runs the tests, then stops the servers.
set -e
cd "$(dirname "$0")/.."
scripts/servers.sh start
trap 'scripts/servers.sh stop' EXIT
log=$(mktemp)
set +e
dotnet test tests 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+),.*/tests: \2 passed, \1 failed/p' "$log"
rm -f "$log"
exit $rc
