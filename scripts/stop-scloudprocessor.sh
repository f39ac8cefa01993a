#!/usr/bin/env bash
# Stops sCloudProcessor.NET.exe as the product's service manager does: IPC SVR_STOP_NOTIFY to the
# port it wrote to sCloudProcessorPort.txt in its working directory (SCLOUD_RUN/bin, run/scloud/bin),
# waits for it to exit (its pid in SCLOUD_RUN/scloud.pid), then stops the stand-ins.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="${SCLOUD_RUN:-$ROOT/run/scloud}"
PORT="$(tr -d '[:space:]' <"$RUN/bin/sCloudProcessorPort.txt")"
IPC=AlmeZo.CALLEDOR.Utilities.IPC
csharp -r:"$RUN/bin/AlmeZo.CALLEDOR.Utilities.dll" -e "
var sb = new $IPC.StreamBuffer(); sb.AddInt16((short)$IPC.IPCSvrInfoMessage.SVR_STOP_NOTIFY);
var reply = new $IPC.IPCBufferReader(new $IPC.IPCClient(\"127.0.0.1\", \"ID_SCLOUD_PROCESSOR_NET\", $PORT).Send(sb));
print(($IPC.IPCSvrInfoMessage)reply.PopInt16());"
# The program finishes its running jobs before it exits; the stand-ins they call stay up till then.
pid="$(cat "$RUN/scloud.pid" 2>/dev/null || true)"
while [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
PIDFILE="$RUN/productweb.pid"
if [ -f "$PIDFILE" ] && kill -0 "$(cat "$PIDFILE")" 2>/dev/null; then kill "$(cat "$PIDFILE")"; fi
for svc in sohub cgidelegate cmdprocessor; do
    [ -f "$RUN/$svc.pid" ] && kill -0 "$(cat "$RUN/$svc.pid")" 2>/dev/null && kill "$(cat "$RUN/$svc.pid")"
done
true
