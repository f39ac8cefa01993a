#!/usr/bin/env bash
# Builds the atse32 stand-in (libatse32.so); AlmeZo.CALLEDOR.Utilities.dll.config maps atse32.dll to it.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libatse32.so atse32.c -lnettle -lz
