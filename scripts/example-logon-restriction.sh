#!/usr/bin/env bash
# Runs the logon restriction example (009_.../example/LogonRestriction.csx) with Mono's C# shell on a
# product home under run/009: SystemConfiguration.xml (from 009_.../data) and the web application's
# Web.Config for the log4net settings the classes load; HomeDirectory seeded into MONO_REGISTRY_PATH.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/run/009"
LIB="$ROOT/Library/bin/Debug"
export MONO_IOMAP=all MONO_REGISTRY_PATH="$RUN/registry"

[ -e "$LIB/AlmeZo.CALLEDOR.Utilities.dll" ] || dotnet build -v q "$ROOT/Library/Library.csproj" >/dev/null
mkdir -p "$RUN/home/WebUI/WebApp" "$MONO_REGISTRY_PATH/LocalMachine/software/almezo/tvcs"
sed "s|@HOME@|$RUN/home|" "$ROOT/009_AlmeZoCALLEDORUtilitiesWebUtilit/data/SystemConfiguration.xml" >"$RUN/home/SystemConfiguration.xml"
sed "s|@LOG_FILE@|$RUN/LogonRestriction.log|" "$ROOT/010_AlmeZoCALLEDORUtilitiesWebUtilit/webapp/Web.Config" >"$RUN/home/WebUI/WebApp/Web.Config"
cat >"$MONO_REGISTRY_PATH/LocalMachine/software/almezo/tvcs/values.xml" <<XML
<values>
<value name="HomeDirectory" type="string">$RUN/home</value>
</values>
XML
csharp -r:"$LIB/log4net.dll" -r:"$LIB/AlmeZo.CALLEDOR.Utilities.dll" "$ROOT/009_AlmeZoCALLEDORUtilitiesWebUtilit/example/LogonRestriction.csx"
