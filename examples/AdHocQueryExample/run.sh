#!/usr/bin/env bash
# Runs the ad-hoc query and custom view example against the SQL Server stand-in
# (scripts/start-db.sh must have run; SQLSTANDIN_PORT as there). Writes entities.csv and
# entities.xml beside the program.
set -euo pipefail
cd "$(dirname "$0")/../.."
export MONO_IOMAP=all
for b in stubs/*/build.sh; do bash "$b" >/dev/null; done
dotnet build examples/AdHocQueryExample/AdHocQueryExample.csproj >/dev/null
cd examples/AdHocQueryExample/bin/Debug
mono AdHocQueryExample.exe "$@"
