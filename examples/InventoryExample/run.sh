#!/usr/bin/env bash
# Runs the endpoint inventory example: starts the endpoint-server stand-in on ENDPOINTSERVER_PORT (25500),
# runs InventoryExample against it and the SQL Server stand-in (scripts/start-db.sh must have run),
# then stops the stand-in.
set -euo pipefail
cd "$(dirname "$0")/../.."
export MONO_IOMAP=all ENDPOINTSERVER_PORT="${ENDPOINTSERVER_PORT:-25500}"
for b in stubs/*/build.sh; do bash "$b" >/dev/null; done
dotnet build stubs/EndpointServer/EndpointServer.csproj >/dev/null
dotnet build examples/InventoryExample/InventoryExample.csproj >/dev/null
mkdir -p run
mono stubs/EndpointServer/bin/Debug/EndpointServerStandIn.exe >run/endpointserver.log 2>&1 &
STANDIN=$!
trap 'kill $STANDIN 2>/dev/null || true' EXIT
for _ in $(seq 1 50); do (exec 3<>"/dev/tcp/127.0.0.1/$ENDPOINTSERVER_PORT") 2>/dev/null && break; sleep 0.2; done
cd examples/InventoryExample/bin/Debug
mono InventoryExample.exe "$@"
