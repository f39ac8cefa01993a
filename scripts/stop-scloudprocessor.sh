#!/usr/bin/env bash
# Stops sCloudProcessor.NET.exe as the product's service manager does: IPC SVR_STOP_NOTIFY to the
# port it wrote to sCloudProcessorPort.txt in its working directory (SCLOUD_RUN, run/scloud).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="${SCLOUD_RUN:-$ROOT/run/scloud}"
PORT="$(tr -d '[:space:]' <"$RUN/sCloudProcessorPort.txt")"
csharp -r:"$ROOT/011_AlmeZoCALLEDORsCloudProcessor/bin/Debug/AlmeZo.CALLEDOR.Utilities.dll" -e "
using AlmeZo.CALLEDOR.Utilities.IPC;
var sb = new StreamBuffer(); sb.AddInt16((short)IPCSvrInfoMessage.SVR_STOP_NOTIFY);
var reply = new IPCBufferReader(new IPCClient(\"127.0.0.1\", \"ID_SCLOUD_PROCESSOR_NET\", $PORT).Send(sb));
print((IPCSvrInfoMessage)reply.PopInt16());"
PIDFILE="$RUN/productweb.pid"
if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then kill "$(cat "$PIDFILE")"; fi
