#!/usr/bin/env bash
# Starts the stand-ins of the 006 tagging library's outside services (stubs/LookupStandIns: whois,
# DNS for PTR and the ERS zone, the Orange HTTPS service) and lays out their settings in a working
# folder (default run/006): Orange.txt, whoisServer.txt, dnsServer.txt, Certificate/ with the client
# certificate, and a Mono certificate store (XDG_CONFIG_HOME=<folder>/config) that trusts the
# stand-ins' CA. A program run in that folder with XDG_CONFIG_HOME set reaches the stand-ins.
# Usage: start-006-standins.sh [folder] [data.json]   Ports: STANDIN006_PORT_BASE (default 25643).
set -euo pipefail
cd "$(dirname "$0")/.."
DIR="$(mkdir -p "${1:-run/006}" && cd "${1:-run/006}" && pwd)"
DATA="${2:-$DIR/lookups.json}"
BASE="${STANDIN006_PORT_BASE:-25643}"
WHOIS=$BASE; REGISTRAR=$((BASE + 1)); ORANGE=$((BASE + 2)); DNS=$((BASE + 10))
PKI="$DIR/pki"
mkdir -p "$PKI" "$DIR/Certificate" "$DIR/config"
if [ -f "$DIR/standins.pid" ] && kill -0 "$(cat "$DIR/standins.pid")" 2>/dev/null; then
  kill "$(cat "$DIR/standins.pid")"; sleep 0.5
fi
if [ ! -f "$PKI/ca.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=006 stand-in CA" \
    -keyout "$PKI/ca.key" -out "$PKI/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$PKI/server.key" -out "$PKI/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$PKI/server.ext"
  openssl x509 -req -in "$PKI/server.csr" -CA "$PKI/ca.pem" -CAkey "$PKI/ca.key" -CAcreateserial -days 365 \
    -extfile "$PKI/server.ext" -out "$PKI/server.crt" 2>/dev/null
  cat "$PKI/server.crt" "$PKI/server.key" > "$PKI/server.pem"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=zinnia_api_client" -keyout "$PKI/client.key" -out "$PKI/client.csr" 2>/dev/null
  printf 'extendedKeyUsage=clientAuth\n' > "$PKI/client.ext"
  openssl x509 -req -in "$PKI/client.csr" -CA "$PKI/ca.pem" -CAkey "$PKI/ca.key" -CAcreateserial -days 365 \
    -extfile "$PKI/client.ext" -out "$PKI/client.crt" 2>/dev/null
  # The password is the one the code passes (DDIServiceManager); SHA1/3DES, which Mono reads.
  openssl pkcs12 -export -inkey "$PKI/client.key" -in "$PKI/client.crt" -passout pass:CERTIFICATE_PASSWORD \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out "$DIR/Certificate/zinnia_api_client.p12"
  rm -rf "$DIR/config/.mono"
  XDG_CONFIG_HOME="$DIR/config" cert-sync --user "$PKI/ca.pem" >/dev/null
fi
echo "localhost:$ORANGE" > "$DIR/Orange.txt"
echo "127.0.0.1:$WHOIS" > "$DIR/whoisServer.txt"
echo "127.0.0.1:$DNS" > "$DIR/dnsServer.txt"
[ -f "$DATA" ] || echo '{}' > "$DATA"
python3 stubs/LookupStandIns/lookup_standins.py --data "$DATA" --whois-port $WHOIS --whois-registrar-port $REGISTRAR \
  --dns-port $DNS --orange-port $ORANGE --orange-cert "$PKI/server.pem" --orange-client-ca "$PKI/ca.pem" \
  > "$DIR/standins.log" 2>&1 &
echo $! > "$DIR/standins.pid"
for i in $(seq 50); do grep -qx ready "$DIR/standins.log" 2>/dev/null && exit 0; sleep 0.1; done
cat "$DIR/standins.log"; exit 1
