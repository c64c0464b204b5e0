#!/usr/bin/env bash
# Builds elriDor, starts the stand-ins and runs the service in the foreground under Mono's
# service host (as mono-service --no-daemon does) until Ctrl-C or SIGTERM.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
dotnet build src -nologo -v q
bash scripts/standins.sh start
trap 'bash scripts/standins.sh stop' EXIT
cd src/bin/Debug/net48
mono mono-service.exe -l:"$root/.run/elriDor.lock" elriDor.exe &
service=$!
trap 'kill -TERM $service 2>/dev/null; wait $service; bash "$root/scripts/standins.sh" stop' EXIT INT TERM
wait $service
