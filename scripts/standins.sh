#!/usr/bin/env bash
# Builds and starts the stand-ins in the background (start [--fresh]), or stops them (stop).
# --fresh starts the SQL Server stand-in on an empty store loaded from db/schema.sql and db/seed.sql,
# the bank API with no tokens or payments, and no saved mail or SMS.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/.run"
mkdir -p "$run"

wait_port() {
    for _ in $(seq 1 120); do
        (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.5
    done
    echo "port $1 did not open" >&2
    return 1
}

start() {  # name port command...
    local name=$1 port=$2
    shift 2
    "$@" >"$run/$name.log" 2>&1 &
    echo $! >"$run/$name.pid"
    wait_port "$port"
    sleep 0.5
    if ! kill -0 "$(cat "$run/$name.pid")" 2>/dev/null; then
        echo "$name did not start (is port $port in use?):" >&2
        tail -5 "$run/$name.log" >&2
        return 1
    fi
    echo "$name listening on $port (log: .run/$name.log)"
}

case "${1:-start}" in
start)
    bash "$0" stop
    [ "${2:-}" = "--fresh" ] && rm -rf "$root/stubs/SqlServer/data" "$root/stubs/BankApi/data" "$root/stubs/Smtp/mail" "$root/stubs/SmsService/sms.log"
    for stub in SqlServer BankApi SmsService Smtp; do
        dotnet build "$root/stubs/$stub" -c Release -v q -nologo >/dev/null
    done
    SQLSTANDIN_DATA="$root/stubs/SqlServer/data" start sqlserver 14330 \
        dotnet "$root/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll" 14330 "$root/db/schema.sql" "$root/db/seed.sql"
    start bankapi 18081 dotnet "$root/stubs/BankApi/bin/Release/net10.0/BankApi.dll" 18081
    start sms 18082 dotnet "$root/stubs/SmsService/bin/Release/net10.0/SmsService.dll" 18082
    OPENSSL_CONF="$root/stubs/Smtp/openssl.cnf" start smtp 2525 dotnet "$root/stubs/Smtp/bin/Release/net10.0/Smtp.dll" 2525
    [ -d "$root/stubs/Azurite/node_modules/azurite" ] || (cd "$root/stubs/Azurite" && npm install --no-audit --no-fund --silent)
    start azurite 10000 "$root/stubs/Azurite/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 \
        --location "$root/stubs/Azurite/data" --skipApiVersionCheck --loose --silent
    ;;
stop)
    for pid in "$run"/*.pid; do
        [ -e "$pid" ] || continue
        p=$(cat "$pid")
        kill "$p" 2>/dev/null || true
        for _ in $(seq 1 20); do kill -0 "$p" 2>/dev/null || break; sleep 0.25; done
        kill -9 "$p" 2>/dev/null || true
        rm -f "$pid"
    done
    ;;
esac
