#!/usr/bin/env python3
"""Stands in for the console's product web endpoints that sCloudProcessor calls on 127.0.0.1:
/WebApp/widget/task_controller.php and /WebApp/widget/sco_controller.php (the task controllers that
hand policies and commands on to the product servers) and /WebApp/Login.aspx (the login page the
IIS keep-alive requests).

Every request is appended as one JSON line to the log file (--log), so what arrived can be read back.
Replies are JSON {"errCode": "0", "message": ..., "settings": ...}:
- a policy task (a form with PolicyTaskID): accepted, errCode "0";
- act=command, commandtype=cmd_merge_policy: OriSettings (JSON object) with each ManagedSettings
  entry's Value laid over it, returned as "settings";
- act=command, other command types: the server's status ("online"), or the list kept in the
  --data folder's <commandtype>.json (an empty list when there is none);
- a form with ServerGUID of a server listed in the --data folder's offline.txt: errCode "1".
Usage: product_web.py --port 18080 --log run/productweb.log [--data DIR]
"""
import argparse
import json
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse


def merge_policy(form):
    settings = json.loads(form.get("OriSettings") or "{}")
    for name, managed in json.loads(form.get("ManagedSettings") or "{}").items():
        settings[name] = managed.get("Value") if isinstance(managed, dict) else managed
    return settings


class Handler(BaseHTTPRequestHandler):
    log_file = None
    data_dir = None

    def log_message(self, fmt, *args):
        pass

    def record(self, form):
        with open(self.log_file, "a") as f:
            f.write(json.dumps({"time": time.time(), "method": self.command,
                                "path": urlparse(self.path).path, "form": form}) + "\n")

    def reply(self, code, body, ctype="application/json"):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def offline(self, server):
        path = os.path.join(self.data_dir, "offline.txt") if self.data_dir else None
        if not server or not path or not os.path.exists(path):
            return False
        with open(path) as f:
            return server in f.read().split()

    def do_GET(self):
        self.record({})
        if urlparse(self.path).path.lower() == "/webapp/login.aspx":
            self.reply(200, "<html><body><form id=\"login\"></form></body></html>", "text/html")
        else:
            self.reply(404, "not found", "text/plain")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length).decode("ascii", "replace")
        form = {k: v[-1] for k, v in parse_qs(raw, keep_blank_values=True).items()}
        self.record(form)
        path = urlparse(self.path).path.lower()
        if path not in ("/webapp/widget/task_controller.php", "/webapp/widget/sco_controller.php"):
            self.reply(404, "not found", "text/plain")
            return
        server = form.get("ServerGUID") or form.get("TargetServer")
        if self.offline(server):
            result = {"errCode": "1", "message": "server %s is offline" % server}
        elif form.get("act") == "command":
            command = form.get("commandtype", "")
            if command == "cmd_merge_policy":
                result = {"errCode": "0", "message": "", "settings": json.dumps(merge_policy(form))}
            elif command.startswith("cmd_get_server"):
                result = {"errCode": "0", "message": "online",
                          "settings": json.dumps({"server": server, "checked": int(time.time())})}
            else:
                listing = os.path.join(self.data_dir or "", command + ".json")
                entries = open(listing).read() if self.data_dir and os.path.exists(listing) else "[]"
                result = {"errCode": "0", "message": command, "settings": entries}
        else:
            result = {"errCode": "0", "message": "accepted"}
        self.reply(200, json.dumps(result))


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=int(os.environ.get("PRODUCTWEB_PORT", "18080")))
    ap.add_argument("--log", default="productweb.log")
    ap.add_argument("--data", default=None)
    args = ap.parse_args()
    Handler.log_file = args.log
    Handler.data_dir = args.data
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("product web stand-in on 127.0.0.1:%d" % args.port, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
