#!/usr/bin/env bash
# Builds the URL-filter engine stand-in (libtmufe.so), which sCloudProcessor.NET.exe loads at start.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o libtmufe.so tmufe.c
