#!/usr/bin/env bash
# Builds src/, stubs/, the examples and the tests, then runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build AvataxConnector.slnx -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
status=0
mono "$runner" tests/bin/Debug/net48/AvataxConnector.Tests.dll | tee "$log" || status=$?
# The closing line counts the tests as 'N passed, N failed'.
grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" |
  awk -F'[:,] *' '{ printf "tests: %d passed, %d failed, %d skipped\n", $2 - $4 - $6 - $8, $4 + $6, $8 }'
rm -f "$log"
exit $status
