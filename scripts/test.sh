#!/usr/bin/env bash
# Builds everything and runs the tests (under Mono).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet test tests/Backend.Tests/Backend.Tests.csproj
