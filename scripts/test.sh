#!/usr/bin/env bash
# Builds elriDor and its tests, starts the stand-ins on a fresh store, runs the tests, stops them.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build tests/elriDor.Tests -nologo -v q
bash scripts/standins.sh start --fresh
trap 'bash scripts/standins.sh stop' EXIT
# The jobs pay bank transfers on business days only: on a Saturday or Sunday the tests run with
# the clock moved on to Monday (faketime; the stand-ins keep the real clock).
shift_days=$(( $(date +%u) == 6 ? 2 : $(date +%u) == 7 ? 1 : 0 ))
if [ "$shift_days" -gt 0 ]; then
    faketime -f "+${shift_days}d" dotnet test tests/elriDor.Tests --no-build -nologo "$@"
else
    dotnet test tests/elriDor.Tests --no-build -nologo "$@"
fi
