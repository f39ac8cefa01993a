#!/usr/bin/env bash
# Builds the libMessageDigest stand-in (libmessagedigest.so, MD5 through nettle) into stubs/MessageDigest/bin/.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libmessagedigest.so messagedigest.c -lnettle
