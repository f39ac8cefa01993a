#!/usr/bin/env bash
# Runs WidgetSettingReplicator.exe (012) here. Everything it reads is set up under run/012 first:
#   registry  HKLM\SOFTWARE\AlmeZo\TVCS (version 6.0 SP3, SQL server = the SQL Server stand-in,
#             HomeDirectory) seeded into MONO_REGISTRY_PATH=run/012/registry
#   home      run/012/home: DataSource.xml and WebUI/WebApp/widget/repository/db/sqlite/tmwf.db
#             (created from 012_WidgetSettingReplicator/data/tmwf.sql when missing)
#   services  run/012/services/w3svc.state: the web server's service (System.ServiceProcess stand-in)
#   tool      run/012/tool: the program (copied from its build) with the plan
#             WidgetAccountReplicationSettings.ini; it runs there as on Windows (its paths and its
#             log are relative to its own folder) and writes WidgetAccountReplicator_Debug/ there
# The database (scripts/start-db.sh) is started unless NO_DB=1. Settings: SQLSTANDIN_PORT (14330).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/run/012"
DATA="$ROOT/012_WidgetSettingReplicator/data"
BIN="$ROOT/012_WidgetSettingReplicator/bin/Debug"
SQLSTANDIN_PORT="${SQLSTANDIN_PORT:-14330}"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$RUN/registry" SERVICE_STATE_DIR="$RUN/services"

bash "$ROOT/stubs/Kernel32Ini/build.sh"
[ -e "$BIN/WidgetSettingReplicator.exe" ] || dotnet build -v q "$ROOT/012_WidgetSettingReplicator/WidgetSettingReplicator.csproj" >/dev/null
[ "${NO_DB:-0}" = 1 ] || bash "$ROOT/scripts/start-db.sh"

SQLITE_DIR="$RUN/home/WebUI/WebApp/widget/repository/db/sqlite"
mkdir -p "$SQLITE_DIR" "$RUN/tool" "$SERVICE_STATE_DIR" "$MONO_REGISTRY_PATH/LocalMachine/software/almezo/tvcs"
[ -e "$SQLITE_DIR/tmwf.db" ] || sqlite3 "$SQLITE_DIR/tmwf.db" <"$DATA/tmwf.sql"
cp "$DATA/DataSource.xml" "$RUN/home/DataSource.xml"
cp -r "$BIN/." "$RUN/tool/"
cp "$DATA/WidgetAccountReplicationSettings.ini" "$RUN/tool/"
[ -e "$SERVICE_STATE_DIR/w3svc.state" ] || echo Running >"$SERVICE_STATE_DIR/w3svc.state"
cat >"$MONO_REGISTRY_PATH/LocalMachine/software/almezo/tvcs/values.xml" <<XML
<values>
<value name="Version" type="string">6.0</value>
<value name="ServicePackVersion" type="string">3</value>
<value name="SQLServer" type="string">127.0.0.1,$SQLSTANDIN_PORT</value>
<value name="DBName" type="string">db_ControlManager</value>
<value name="SQLWinAccount" type="string">0</value>
<value name="HomeDirectory" type="string">$RUN/home</value>
</values>
XML

cd "$RUN/tool"
exec mono WidgetSettingReplicator.exe "$@"
