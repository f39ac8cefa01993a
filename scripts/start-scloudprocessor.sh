#!/usr/bin/env bash
# Starts sCloudProcessor.NET.exe (011) in the foreground, as the product's service manager would:
# builds it and the URL-filter engine stand-in, starts the database (scripts/start-db.sh) unless the
# SQL Server stand-in already answers, starts the product web stand-in (stubs/ProductWeb: the
# console's task_controller.php, sco_controller.php and Login.aspx), seeds Mono's registry and the
# product home (SystemConfiguration.xml, WebUI/WebApp/Web.Config with the encrypted connection
# string), and runs a copy of the program from run/scloud/bin, its working directory (log in
# run/scloud/bin/Log, IPC port in run/scloud/bin/sCloudProcessorPort.txt).
# Stop it with scripts/stop-scloudprocessor.sh (IPC SVR_STOP_NOTIFY).
# Options: --demo loads db/demo/011.sql (a product server, policies, schedule tasks, a DDES queue).
# Settings (environment): SQLSTANDIN_PORT (14330), SQLSTANDIN_PASSWORD, MARIADB_DIR (run/mariadb),
# PRODUCTWEB_PORT (18080), SCLOUD_RUN (run/scloud).
# Offline-batch stand-ins: SOHUB_PORT (25310, the suspicious-object hub over HTTPS, stubs/SoHub),
# CGIDELEGATE_PORT (25311) and CMDPROCESSOR_PORT (25312) (stubs/CmStandIns); a file dropped into
# run/scloud/bin/ATSE is imported, a profile zip into run/scloud/home/TempProfiles merged.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SQLSTANDIN_PORT="${SQLSTANDIN_PORT:-14330}"
SQLSTANDIN_PASSWORD="${SQLSTANDIN_PASSWORD:-CmSa_2026}"
MARIADB_DIR="${MARIADB_DIR:-$ROOT/run/mariadb}"
PRODUCTWEB_PORT="${PRODUCTWEB_PORT:-18080}"
RUN="${SCLOUD_RUN:-$ROOT/run/scloud}"
SOHUB_PORT="${SOHUB_PORT:-25310}"
CGIDELEGATE_PORT="${CGIDELEGATE_PORT:-25311}"
CMDPROCESSOR_PORT="${CMDPROCESSOR_PORT:-25312}"
PROJ="$ROOT/011_AlmeZoCALLEDORsCloudProcessor"
BIN="$PROJ/bin/Debug"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$RUN/registry"

bash "$ROOT/stubs/TMUFE/build.sh"
bash "$ROOT/stubs/atse32/build.sh"
dotnet build "$ROOT/stubs/CmStandIns/CmStandIns.csproj" -nologo -v q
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
mkdir -p "$HOME_DIR/WebUI/WebApp" "$RUN/bin"
sed "s|Name=\"m_uiWebServer_Port\" Value=\"[0-9]*\"|Name=\"m_uiWebServer_Port\" Value=\"$PRODUCTWEB_PORT\"|" \
    "$PROJ/SystemConfiguration.xml" >"$HOME_DIR/SystemConfiguration.xml"
sed -i "s|Name=\"m_strCalledorSoDist_HubCalledorRestfulUri\" Value=\"[^\"]*\"|Name=\"m_strCalledorSoDist_HubCalledorRestfulUri\" Value=\"localhost:$SOHUB_PORT\"|" "$HOME_DIR/SystemConfiguration.xml"
mkdir -p "$RUN/bin/ATSE/UnzipFiles" "$HOME_DIR/TempProfiles" "$HOME_DIR/WebUI/WebApp/TreeIcons/Icons" "$RUN/sohub"
sql -e "UPDATE tb_SystemConfiguration SET Value = '$HOME_DIR/' WHERE Name = 'm_strTMS_InstallPath'"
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
    [ -f "$dir/values.xml" ] || printf '<values>\n</values>\n' >"$dir/values.xml"
    sed -i "/<value name=\"$2\"/d; s|</values>|<value name=\"$2\" type=\"$3\">$4</value>\n</values>|" "$dir/values.xml"
}
regkey software/almezo/tvcs HomeDirectory string "$HOME_DIR"
regkey software/almezo/tvcs WebAddress string 127.0.0.1
regkey software/almezo/tvcs HTTPPort string "$CGIDELEGATE_PORT"
regkey software/almezo/tvcs Language string en_US
grep -q 'name="IPCSecret"' "$MONO_REGISTRY_PATH/LocalMachine/software/almezo/tvcs/values.xml" || regkey software/almezo/tvcs IPCSecret string "$(head -c 12 /dev/urandom | base64)"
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

# The offline-batch stand-ins: hub (HTTPS, its certificate trusted through CURL_CA_BUNDLE), CGI
# delegate and command processor, the latter working on the console's L10n files in run/scloud/bin.
bash "$ROOT/stubs/SoHub/make-cert.sh" "$RUN/sohub"
[ -f "$RUN/sohub/hub.xml" ] || cp "$ROOT/stubs/SoHub/hub.xml" "$RUN/sohub/hub.xml"
export CURL_CA_BUNDLE="$RUN/sohub/hub-cert.pem"
for svc in sohub cgidelegate cmdprocessor; do
    [ -f "$RUN/$svc.pid" ] && kill -0 "$(cat "$RUN/$svc.pid")" 2>/dev/null && kill "$(cat "$RUN/$svc.pid")" && sleep 0.3
done
python3 "$ROOT/stubs/SoHub/sohub.py" --port "$SOHUB_PORT" --data "$RUN/sohub/hub.xml" --cert "$RUN/sohub/hub-cert.pem" \
    --key "$RUN/sohub/hub-key.pem" >"$RUN/sohub.out" 2>&1 &
echo $! >"$RUN/sohub.pid"
(cd "$RUN" && CM_CONNECTION_STRING="$CONN" exec mono "$ROOT/stubs/CmStandIns/bin/Debug/CmStandIns.exe" cgidelegate "$CGIDELEGATE_PORT" >"$RUN/cgidelegate.out" 2>&1) &
echo $! >"$RUN/cgidelegate.pid"
(cd "$RUN/bin" && CM_CONNECTION_STRING="$CONN" exec mono "$ROOT/stubs/CmStandIns/bin/Debug/CmStandIns.exe" cmdprocessor "$CMDPROCESSOR_PORT" >"$RUN/cmdprocessor.out" 2>&1) &
echo $! >"$RUN/cmdprocessor.pid"

cp -r "$BIN/." "$RUN/bin/"
cd "$RUN/bin"
echo "sCloudProcessor.NET starting in $RUN/bin (log: $RUN/bin/Log/sCloudProcessor.NET.log)"
echo $$ >"$RUN/scloud.pid"
exec mono sCloudProcessor.NET.exe
