#!/usr/bin/env bash
# Builds the ASP.NET host stand-in (AspNetHost.exe) into stubs/AspNetHost/bin/Debug/.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build -v q -nologo AspNetHost.csproj >/dev/null
