#!/usr/bin/env bash
# Runs DirectoryExample: 003's Active Directory jobs against the directory stand-in (started by
# scripts/start-directory.sh unless it answers on DIRECTORY_PORT, 3899; it is left running) and
# the SQL Server stand-in (scripts/start-db.sh must have run).
set -euo pipefail
cd "$(dirname "$0")/../.."
export MONO_IOMAP=all DIRECTORY_PORT="${DIRECTORY_PORT:-3899}"
ldapsearch -x -LLL -H "ldap://127.0.0.1:$DIRECTORY_PORT" -b "" -s base defaultNamingContext >/dev/null 2>&1 ||
    bash scripts/start-directory.sh >/dev/null
dotnet build examples/DirectoryExample/DirectoryExample.csproj >/dev/null
cd examples/DirectoryExample/bin/Debug
mono DirectoryExample.exe "$@"
