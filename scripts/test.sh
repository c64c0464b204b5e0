#!/usr/bin/env bash
# Builds elriDor and its tests, starts the stand-ins on a fresh store, runs the tests, stops them.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build tests/elriDor.Tests -nologo -v q
bash scripts/standins.sh start --fresh
trap 'bash scripts/standins.sh stop' EXIT
dotnet test tests/elriDor.Tests --no-build -nologo "$@"
