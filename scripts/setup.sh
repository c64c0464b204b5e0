#!/usr/bin/env bash
# Installs what building, running and testing elriDor need on a fresh Debian machine.
set -euo pipefail
if ! command -v mono-service >/dev/null || ! dpkg -s libgdiplus faketime >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete mono-4.0-service libgdiplus faketime openssl ca-certificates >/dev/null
fi
root=$(cd "$(dirname "$0")/.." && pwd)
[ -d "$root/stubs/Azurite/node_modules/azurite" ] || (cd "$root/stubs/Azurite" && npm install --no-audit --no-fund --silent)

# The SMTP stand-in's certificate for localhost (MAIL_Parameters.SMTP_IP), signed by a CA of its
# own that the system and Mono (cert-sync) trust, so the service's TLS validation passes.
certs="$root/stubs/Smtp/certs"
if [ ! -f "$certs/smtp.pfx" ]; then
    mkdir -p "$certs"
    cd "$certs"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=elriDor stand-in CA $(date +%s%N)" -keyout ca.key -out ca.crt \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout smtp.key -out smtp.csr 2>/dev/null
    printf "subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\n" >smtp.ext
    openssl x509 -req -in smtp.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -out smtp.crt -extfile smtp.ext 2>/dev/null
    openssl pkcs12 -export -out smtp.pfx -inkey smtp.key -in smtp.crt -passout pass:
    cd - >/dev/null
fi
trusted=/usr/local/share/ca-certificates/elridor-standin-ca-$(openssl x509 -in "$certs/ca.crt" -noout -serial | cut -d= -f2).crt
if [ ! -f "$trusted" ]; then
    cp "$certs/ca.crt" "$trusted"
    update-ca-certificates >/dev/null
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
