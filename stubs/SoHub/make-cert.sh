#!/usr/bin/env bash
# Makes the hub stand-in's self-signed certificate for "localhost" in DIR (hub-cert.pem,
# hub-key.pem) unless it is there; clients trust it through CURL_CA_BUNDLE=DIR/hub-cert.pem.
set -euo pipefail
DIR="$1"
mkdir -p "$DIR"
[ -s "$DIR/hub-cert.pem" ] && [ -s "$DIR/hub-key.pem" ] && exit 0
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout "$DIR/hub-key.pem" -out "$DIR/hub-cert.pem" 2>/dev/null
