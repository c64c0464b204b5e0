#!/usr/bin/env bash
# Installs what building, running and testing elriDor need on a fresh Debian machine.
set -euo pipefail
if ! command -v mono-service >/dev/null || ! dpkg -s libgdiplus faketime >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-4.0-service libgdiplus faketime openssl ca-certificates >/dev/null
fi
