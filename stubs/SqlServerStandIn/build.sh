#!/usr/bin/env bash
# Builds the SQL Server stand-in (a .NET console; scripts/start-db.sh starts it).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build SqlServerStandIn.csproj -c Release -o bin -nologo -v q
