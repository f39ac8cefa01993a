#!/usr/bin/env bash
# Builds the stand-ins and everything else, starts the services the tests need, and runs the tests (under Mono).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
for b in stubs/*/build.sh; do [ -e "$b" ] && bash "$b"; done
[ -e scripts/start-db.sh ] && bash scripts/start-db.sh --reload
bash scripts/start-directory.sh
dotnet test tests/Backend.Tests/Backend.Tests.csproj
