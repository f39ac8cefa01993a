#!/usr/bin/env python3
"""Stands in for the suspicious-object hub's REST service that sCloudProcessor's SyncSo_Pull and
SyncSo_Push reach over HTTPS (web_service/sample_upload/...): get_black_lists_with_full_info,
get_white_list_version, get_white_lists and push_black_lists.

Its lists come from an XML data file, read on every request:
  <Hub apikey="..." whitelistVersion="3" pageSize="100">
    <BlackList><REPORT><ID>1</ID><Type>..</Type><Data>..</Data>...</REPORT>...</BlackList>
    <WhiteList><REPORT><ID>1</ID>...</REPORT>...</WhiteList>
  </Hub>
Lists are paged by the X-DTAS-LastQueryID header (reports with a greater ID, pageSize at a time,
MoreReport 1 while more follow). Every request must carry an X-DTAS-Checksum that matches the
data file's API key (SHA-1 of the key and the X-DTAS header values in the default order), or it
gets 401. Pushed blacklists are appended to <data dir>/pushed_black_lists.xml.

Usage: sohub.py --port 25310 --data hub.xml --cert cert.pem --key key.pem
"""
import argparse
import hashlib
import http.server
import os
import ssl
import sys
import threading
import xml.etree.ElementTree as ET

HEADER_ORDER = ["X-DTAS-ProtocolVersion", "X-DTAS-ProductName", "X-DTAS-ClientHostname",
                "X-DTAS-ClientUUID", "X-DTAS-SourceID", "X-DTAS-SourceName",
                "X-DTAS-LastQueryID", "X-DTAS-Time", "X-DTAS-Challenge"]
BASE = "/web_service/sample_upload/"
LOCK = threading.Lock()


def checksum(apikey, headers):
    order = headers.get("X-DTAS-ChecksumCalculatingOrder")
    names = [n.strip() for n in order.split(",")] if order else HEADER_ORDER
    text = apikey
    for name in names:
        if name.startswith("X-DTAS") and name != "X-DTAS-Checksum" and headers.get(name) is not None:
            text += headers.get(name)
    return hashlib.sha1(text.encode("utf-8")).hexdigest()


def page(reports, last_id, size):
    def rid(r):
        try:
            return int(r.findtext("ID", "0"))
        except ValueError:
            return 0
    last = int(last_id) if last_id and last_id.strip().lstrip("-").isdigit() else 0
    rest = sorted((r for r in reports if rid(r) > last), key=rid)
    return rest[:size], len(rest) > size


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("sohub: " + (fmt % args) + "\n")

    def reply(self, code, body, ctype="text/xml; charset=utf-8"):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def load(self):
        return ET.parse(self.server.data_file).getroot()

    def authorised(self, hub):
        return self.headers.get("X-DTAS-Checksum", "") == checksum(hub.get("apikey", ""), self.headers)

    def do_GET(self):
        hub = self.load()
        if not self.path.startswith(BASE):
            return self.reply(404, "")
        if not self.authorised(hub):
            return self.reply(401, "checksum mismatch")
        api = self.path[len(BASE):].split("?")[0]
        if api == "get_white_list_version":
            return self.reply(200, hub.get("whitelistVersion", "0"), "text/plain")
        lists = {"get_black_lists_with_full_info": "BlackList", "get_white_lists": "WhiteList"}
        if api not in lists:
            return self.reply(404, "")
        source = hub.find(lists[api])
        reports, more = page(list(source) if source is not None else [],
                             self.headers.get("X-DTAS-LastQueryID", ""), int(hub.get("pageSize", "100")))
        ret = ET.Element("Return", version="1.0")
        ET.SubElement(ret, "SourceUUID").text = hub.get("uuid", "00000000-0000-0000-0000-000000000000")
        ET.SubElement(ret, "MoreReport").text = "1" if more else "0"
        container = ET.SubElement(ret, "REPORTS")
        container.extend(reports)
        return self.reply(200, ET.tostring(ret, encoding="unicode"))

    def do_POST(self):
        hub = self.load()
        length = int(self.headers.get("Content-Length", "0"))
        body = self.rfile.read(length).decode("utf-8")
        if self.path.split("?")[0] != BASE + "push_black_lists":
            return self.reply(404, "")
        if not self.authorised(hub):
            return self.reply(401, "checksum mismatch")
        try:
            pushed = ET.fromstring(body)
        except ET.ParseError:
            return self.reply(400, "bad xml")
        out = os.path.join(os.path.dirname(os.path.abspath(self.server.data_file)), "pushed_black_lists.xml")
        with LOCK:
            root = ET.parse(out).getroot() if os.path.exists(out) else ET.Element("Pushed")
            for report in pushed.iter("REPORT"):
                report.set("from", pushed.findtext("SourceUUID", ""))
                root.append(report)
            ET.ElementTree(root).write(out, encoding="utf-8")
        return self.reply(200, "<Return><Result>0</Result></Return>")


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=int(os.environ.get("SOHUB_PORT", "25310")))
    ap.add_argument("--data", required=True)
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    args = ap.parse_args()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.data_file = args.data
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(args.cert, args.key)
    server.socket = ctx.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
