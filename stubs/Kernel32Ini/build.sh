#!/usr/bin/env bash
# Builds the kernel32 INI stand-in (libkernel32ini.so) into stubs/Kernel32Ini/bin/.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libkernel32ini.so kernel32ini.c
