#!/usr/bin/env bash
# Runs the 006 example (the caller's part of the tagging and detection-view library) once:
# builds it, starts the database (scripts/start-db.sh --reload: db_ControlManager anew, as the
# example's rows have fixed keys) and the lookup stand-ins (scripts/start-006-standins.sh, folder
# run/006), runs every job, then stops the stand-ins.
# Ports: SQLSTANDIN_PORT (14330), STANDIN006_PORT_BASE (25643).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
cd "$ROOT"
export MONO_IOMAP=all
dotnet build -nologo -v q 006_AlmeZoMileTiaRestfulServiceUtili/example/TaggingExample.csproj >/dev/null
bash scripts/start-db.sh --reload
bash scripts/start-006-standins.sh run/006
trap 'kill "$(cat "$ROOT/run/006/standins.pid")" 2>/dev/null || true' EXIT
CONN="Server=127.0.0.1,${SQLSTANDIN_PORT:-14330};Database=db_ControlManager;User ID=sa;Password=${SQLSTANDIN_PASSWORD:-CmSa_2026}"
cd run/006
XDG_CONFIG_HOME="$PWD/config" mono "$ROOT/006_AlmeZoMileTiaRestfulServiceUtili/example/bin/Debug/TaggingExample.exe" "$CONN"
