#!/usr/bin/env bash
# Starts sCloudProcessor.NET.exe (011) in the foreground, as the product's service manager would:
# builds it and the URL-filter engine stand-in, starts the database (scripts/start-db.sh) unless the
# SQL Server stand-in already answers, starts the product web stand-in (stubs/ProductWeb: the
# console's task_controller.php, sco_controller.php and Login.aspx), seeds Mono's registry and the
# product home (SystemConfiguration.xml, WebUI/WebApp/Web.Config with the encrypted connection
# string), and runs the program with run/scloud as its working directory (log in run/scloud/Log).
# Stop it with scripts/stop-scloudprocessor.sh (IPC SVR_STOP_NOTIFY).
# Options: --demo loads db/demo/011.sql (a product server, policies, schedule tasks, a DDES queue).
# Settings (environment): SQLSTANDIN_PORT (14330), SQLSTANDIN_PASSWORD, MARIADB_DIR (run/mariadb),
# PRODUCTWEB_PORT (18080), SCLOUD_RUN (run/scloud).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SQLSTANDIN_PORT="${SQLSTANDIN_PORT:-14330}"
SQLSTANDIN_PASSWORD="${SQLSTANDIN_PASSWORD:-CmSa_2026}"
MARIADB_DIR="${MARIADB_DIR:-$ROOT/run/mariadb}"
PRODUCTWEB_PORT="${PRODUCTWEB_PORT:-18080}"
RUN="${SCLOUD_RUN:-$ROOT/run/scloud}"
PROJ="$ROOT/011_AlmeZoCALLEDORsCloudProcessor"
BIN="$PROJ/bin/Debug"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$RUN/registry"

bash "$ROOT/stubs/TMUFE/build.sh"
dotnet build "$PROJ/sCloudProcessor.csproj" -nologo -v q
(exec 3<>"/dev/tcp/127.0.0.1/$SQLSTANDIN_PORT") 2>/dev/null || bash "$ROOT/scripts/start-db.sh"
sql() { mariadb --no-defaults -S "$MARIADB_DIR/mysqld.sock" -uroot db_ControlManager "$@"; }

# The console's own web connection (task controller) is the product web stand-in.
sql -e "REPLACE INTO tb_sCloudConnectionInfo (ServerGuid, sCloudProtocol, sCloudServer, sCloudWebPort, sCloudPort)
        VALUES ('', 'http', '127.0.0.1', '$PRODUCTWEB_PORT', '$PRODUCTWEB_PORT')"
if [ "${1:-}" = "--demo" ]; then
    sql <"$ROOT/db/demo/011.sql"
fi

# Product home and registry (HKLM\SOFTWARE\AlmeZo\TVCS...).
HOME_DIR="$RUN/home"
mkdir -p "$HOME_DIR/WebUI/WebApp" "$RUN/Log"
sed "s|Name=\"m_uiWebServer_Port\" Value=\"[0-9]*\"|Name=\"m_uiWebServer_Port\" Value=\"$PRODUCTWEB_PORT\"|" \
    "$PROJ/SystemConfiguration.xml" >"$HOME_DIR/SystemConfiguration.xml"
CONN="Server=127.0.0.1,$SQLSTANDIN_PORT;Database=db_ControlManager;User ID=sa;Password=$SQLSTANDIN_PASSWORD"
ENC="$(csharp -r:"$BIN/AlmeZo.CALLEDOR.Utilities.dll" \
    -e "print(new AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt().NewEncryptStr(\"$CONN\"));")"
cat >"$HOME_DIR/WebUI/WebApp/Web.Config" <<XML
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <connectionStrings>
    <add name="db_CMConnectionString" connectionString="$ENC" providerName="System.Data.SqlClient" />
  </connectionStrings>
</configuration>
XML
regkey() { # path name type value
    local dir="$MONO_REGISTRY_PATH/LocalMachine/$1"
    mkdir -p "$dir"
    [ -f "$dir/values.xml" ] || echo "<values></values>" >"$dir/values.xml"
    sed -i "/<value name=\"$2\"/d; s|</values>|<value name=\"$2\" type=\"$3\">$4</value></values>|" "$dir/values.xml"
}
regkey software/almezo/tvcs HomeDirectory string "$HOME_DIR"
regkey software/almezo/tvcs/package/calledor/logprocessor DbPoolMin int 10
regkey software/almezo/tvcs/package/calledor/logprocessor DbPoolMax int 200
regkey software/almezo/tvcs/package/calledor/logprocessor DbPoolCriticalMin int 50
regkey software/almezo/tvcs/package/calledor/scloudprocessor CheckPolicyTaskIntervalMs int 500

# The product web stand-in (requests logged to run/scloud/productweb.log).
PIDFILE="$RUN/productweb.pid"
if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then kill "$(cat "$PIDFILE")"; sleep 0.3; fi
mkdir -p "$RUN/productweb"
python3 "$ROOT/stubs/ProductWeb/product_web.py" --port "$PRODUCTWEB_PORT" --log "$RUN/productweb.log" \
    --data "$RUN/productweb" >"$RUN/productweb.out" 2>&1 &
echo $! >"$PIDFILE"

cp "$BIN/sCloudProcessor.NET.exe.config" "$RUN/"
cd "$RUN"
echo "sCloudProcessor.NET starting in $RUN (log: $RUN/Log/sCloudProcessor.NET.log)"
exec mono "$BIN/sCloudProcessor.NET.exe"
