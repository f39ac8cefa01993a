#!/usr/bin/env bash
# Starts LogForwarder (008) with what it needs here: builds it, lays out its home folder under
# run/008/home (the exe, its INI/XML/SQL data, DataSource.xml), seeds Mono's registry
# (MONO_REGISTRY_PATH), registers the CALLEDOR service as running (its process-manager stand-in
# started), starts the database (scripts/start-db.sh), a syslog receiver on 127.0.0.1 and, when no
# DISPLAY is set, Xvfb with a window manager; then runs the program from its home folder.
#   SYSLOG_PORT     receiver port, written to config.ini [destination] when the home is first laid (5140)
#   XVFB_DISPLAY    display number for Xvfb when DISPLAY is unset (:90)
#   LOGFORWARDER_NO_RUN=1  prepare everything but don't start the program
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/run/008"
HOMEDIR="$RUN/home"
SYSLOG_PORT="${SYSLOG_PORT:-5140}"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="$RUN/registry"
export SERVICE_STATE_DIR="$RUN/services"
mkdir -p "$HOMEDIR" "$MONO_REGISTRY_PATH" "$SERVICE_STATE_DIR"

# The CALLEDOR service, restarted as at boot. Stop it first: its process manager (stand-in) shuts
# the processes it launched down over IPC.
pid="$(cat "$SERVICE_STATE_DIR/calledor.pid" 2>/dev/null || true)"
if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; then
  kill -TERM "$pid"
  for _ in $(seq 1 150); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
fi
echo Stopped >"$SERVICE_STATE_DIR/calledor.state"

# Build the program, its native INI stand-in and the process-manager stand-in.
bash "$ROOT/stubs/Kernel32Ini/build.sh"
dotnet build -nologo -v q "$ROOT/008_LogForwarder/LogForwarder.csproj" >"$RUN/build.log" || { cat "$RUN/build.log"; exit 1; }
dotnet build -nologo -v q "$ROOT/stubs/ProcessManager/ProcessManager.csproj" >>"$RUN/build.log" || { cat "$RUN/build.log"; exit 1; }

# Home folder: program files always fresh, data files only where missing (they hold the user's state).
cp -a "$ROOT/008_LogForwarder/bin/Debug/." "$HOMEDIR/"
cp -a "$ROOT/stubs/ProcessManager/bin/Debug/." "$HOMEDIR/"
if [ ! -e "$HOMEDIR/LogForwarder/config.ini" ]; then
  cp -a "$ROOT/008_LogForwarder/home/." "$HOMEDIR/"
  sed -i "s/^port=.*/port=$SYSLOG_PORT/" "$HOMEDIR/LogForwarder/config.ini"
fi

# Database (SQL Server stand-in over MariaDB) and the ODBC DSN it writes.
export ODBCSYSINI="${ODBCSYSINI:-$ROOT/run/odbc}"
export ODBCINI="${ODBCINI:-$ROOT/run/odbc/odbc.ini}"
[ -e "$ROOT/scripts/start-db.sh" ] && bash "$ROOT/scripts/start-db.sh"

# Registry values the start-up checks and the CEF header read; DataSource.xml with the DSN login.
cd "$HOMEDIR"
csharp -r:"$HOMEDIR/AlmeZo.CALLEDOR.Utilities.dll" -e '
var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\AlmeZo\TVCS");
k.SetValue("MenuVersion", "7.0");
k.SetValue("ServicePackVersion", "0");
k.SetValue("HomeDirectory", System.Environment.CurrentDirectory);
k.SetValue("WebAddress", System.Net.Dns.GetHostName());
k.Close();
if (!System.IO.File.Exists("DataSource.xml"))
  System.IO.File.WriteAllText("DataSource.xml", string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<DataSource>\n  <Source Name=\"db_ControlManager\" ID=\"sa\" Password=\"{0}\" />\n</DataSource>\n",
    new AlmeZo.CALLEDOR.Utilities.WebUtilities.EncryptDecrypt().NewEncryptStr(System.Environment.GetEnvironmentVariable("SQLSTANDIN_PASSWORD") ?? "CmSa_2026")));
'

# Its process manager runs from the home folder, where it launches what ProcessManager.xml lists,
# as a copy of the mono runtime named ProcessManager: the program looks for it by that name.
cp -f "$(readlink -f "$(command -v mono)")" "$HOMEDIR/ProcessManager"
echo "cd '$HOMEDIR' && exec ./ProcessManager ProcessManager.exe" >"$SERVICE_STATE_DIR/calledor.start"
rm -f "$HOMEDIR/LogForwarderPort.txt"

# Syslog receiver stand-in.
if ! [ -e "$RUN/syslog.pid" ] || ! kill -0 "$(cat "$RUN/syslog.pid")" 2>/dev/null; then
  port="$(sed -n 's/^port=//p' "$HOMEDIR/LogForwarder/config.ini" | head -1)"
  setsid python3 "$ROOT/stubs/SyslogReceiver/syslog_receiver.py" --port "${port:-$SYSLOG_PORT}" --out "$RUN/syslog.log" >"$RUN/syslog.err" 2>&1 &
  echo $! >"$RUN/syslog.pid"
fi

# A display for the window.
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY="${XVFB_DISPLAY:-:90}"
  if ! [ -e "/tmp/.X11-unix/X${DISPLAY#:}" ]; then
    setsid Xvfb "$DISPLAY" -screen 0 1024x768x24 >"$RUN/xvfb.log" 2>&1 &
    echo $! >"$RUN/xvfb.pid"
    sleep 1
    # A window manager gives the windows their title bar and close button.
    command -v openbox >/dev/null && { setsid openbox >"$RUN/openbox.log" 2>&1 & echo $! >"$RUN/openbox.pid"; }
  fi
fi

setsid sh -c "$(cat "$SERVICE_STATE_DIR/calledor.start")" >>"$RUN/processmanager.out" 2>&1 &
echo $! >"$SERVICE_STATE_DIR/calledor.pid"
echo Running >"$SERVICE_STATE_DIR/calledor.state"
# A background copy it launches must find itself the only copy: wait until its IPC port is up.
if grep -q 'ID_LOG_FORWARDER' "$HOMEDIR/ProcessManager.xml"; then
  for _ in $(seq 1 150); do [ -e "$HOMEDIR/LogForwarderPort.txt" ] && break; sleep 0.2; done
fi

echo "LogForwarder home: $HOMEDIR  DISPLAY=$DISPLAY  syslog: $RUN/syslog.log  log: $HOMEDIR/DebugLog"
[ "${LOGFORWARDER_NO_RUN:-}" = 1 ] && exit 0
exec mono LogForwarder.exe
