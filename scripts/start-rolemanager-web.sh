#!/usr/bin/env bash
# Runs the web application that hosts the ASP.NET role provider (010 CALLEDOR_RoleProvider) in
# Mono's ASP.NET, served by stubs/AspNetHost (xsp4 of Debian's mono-xsp4 does not start on Mono 6.8).
# It is laid out as the product's web application under $ROLEWEB_RUN (run/010):
#   registry  HKLM\SOFTWARE\AlmeZo\TVCS HomeDirectory, seeded into MONO_REGISTRY_PATH=$ROLEWEB_RUN/registry
#   home      SystemConfiguration.xml (install path, logon restriction) and WebUI/WebApp: Web.Config
#             (roleManager provider, db_CMConnectionString encrypted by EncryptDecrypt, log4net),
#             Roles.ashx (calls ASP.NET's Roles API) and bin/ (the library and the host)
# The database (scripts/start-db.sh) is started unless NO_DB=1. --demo loads db/demo/010.sql (alice, bob,
# the Administrator and Operator roles).
# Settings: ROLEWEB_PORT (8090), ROLEWEB_RUN (run/010), SQLSTANDIN_PORT (14330), SQLSTANDIN_PASSWORD.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="${ROLEWEB_RUN:-$ROOT/run/010}"
PORT="${ROLEWEB_PORT:-8090}"
HOME_DIR="$RUN/home"
WEBAPP="$HOME_DIR/WebUI/WebApp"
LIB="$ROOT/Library/bin/Debug"
CONN="Server=127.0.0.1,${SQLSTANDIN_PORT:-14330};Database=db_ControlManager;User ID=sa;Password=${SQLSTANDIN_PASSWORD:-CmSa_2026}"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$RUN/registry"

[ -e "$LIB/AlmeZo.CALLEDOR.Utilities.dll" ] || dotnet build -v q "$ROOT/Library/Library.csproj" >/dev/null
[ -e "$ROOT/stubs/AspNetHost/bin/Debug/AspNetHost.exe" ] || bash "$ROOT/stubs/AspNetHost/build.sh"
[ "${NO_DB:-0}" = 1 ] || bash "$ROOT/scripts/start-db.sh"
if [ "${1:-}" = "--demo" ]; then
    mariadb --no-defaults -S "${MARIADB_DIR:-$ROOT/run/mariadb}/mysqld.sock" -uroot db_ControlManager <"$ROOT/db/demo/010.sql"
fi

mkdir -p "$WEBAPP/bin" "$MONO_REGISTRY_PATH/LocalMachine/software/almezo/tvcs"
cp "$LIB"/*.dll "$ROOT/stubs/AspNetHost/bin/Debug/AspNetHost.exe" "$WEBAPP/bin/"
cp "$ROOT/010_AlmeZoCALLEDORUtilitiesWebUtilit/webapp/Roles.ashx" "$WEBAPP/"
ENCRYPTED="$(csharp -r:"$LIB/AlmeZo.CALLEDOR.Utilities.dll" \
    -e "print(new AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt().NewEncryptStr(\"$CONN\"));")"
sed -e "s|@CONNECTION_STRING@|$ENCRYPTED|" -e "s|@LOG_FILE@|$RUN/RoleProvider.log|" \
    "$ROOT/010_AlmeZoCALLEDORUtilitiesWebUtilit/webapp/Web.Config" >"$WEBAPP/Web.Config"
[ -e "$HOME_DIR/SystemConfiguration.xml" ] ||
    sed "s|@HOME@|$HOME_DIR|" "$ROOT/009_AlmeZoCALLEDORUtilitiesWebUtilit/data/SystemConfiguration.xml" >"$HOME_DIR/SystemConfiguration.xml"
cat >"$MONO_REGISTRY_PATH/LocalMachine/software/almezo/tvcs/values.xml" <<XML
<values>
<value name="HomeDirectory" type="string">$HOME_DIR</value>
</values>
XML

cd "$WEBAPP"
exec mono bin/AspNetHost.exe --address 127.0.0.1 --port "$PORT" --root "$WEBAPP"
