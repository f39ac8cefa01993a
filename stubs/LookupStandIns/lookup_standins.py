#!/usr/bin/env python3
"""Stands in for the outside lookup services of the 006 tagging library, on 127.0.0.1:
  - whois (RFC 3912, TCP): a root server that refers a known domain to the registrar server,
    and the registrar server that answers its record;
  - DNS (UDP): PTR records for reverse lookups and A records of the ERS reputation zone
    (<d.c.b.a>.<activation code>.r.ers.almezo.com);
  - the intranet asset service "Orange" (HTTPS, client certificate required):
    GET /zinnia_api-ip/ipDetails?ipAddress=...&timestamp=... -> {"data": {...}}.
The answers come from a JSON data file (--data) that the caller writes:
  {"whois": {"example.com": {"Registrar": "...", "Creation Date": "...", ...}},
   "ptr": {"198.51.100.7": ["host.example.net"]},
   "ers": {"198.51.100.9": "127.1.0.2"},
   "orange": {"10.1.2.3": {"hostname": "...", "owner": "...", ...}}}
The file is read again on every request, so callers may change it while the stand-ins run.
"""
import argparse, json, socket, socketserver, ssl, struct, threading, http.server, urllib.parse

ERS_ZONE = "r.ers.almezo.com"
ARGS = None


def load():
    with open(ARGS.data, encoding="utf-8") as f:
        return json.load(f)


class WhoisRoot(socketserver.StreamRequestHandler):
    def handle(self):
        query = self.rfile.readline().decode("utf-8", "replace").strip().lower()
        if query in load().get("whois", {}):
            text = "domain: %s\nrefer: 127.0.0.1:%d\n" % (query.upper(), ARGS.whois_registrar_port)
        else:
            text = "%% No match for \"%s\"\n" % query
        self.wfile.write(text.encode("utf-8"))


class WhoisRegistrar(socketserver.StreamRequestHandler):
    def handle(self):
        query = self.rfile.readline().decode("utf-8", "replace").strip().lower()
        record = load().get("whois", {}).get(query)
        if record is None:
            text = "No match for \"%s\".\n" % query
        else:
            text = "Domain Name: %s\n" % query.upper() + "".join("%s: %s\n" % kv for kv in record.items())
        self.wfile.write(text.encode("utf-8"))


def dns_name(packet, offset):
    labels = []
    while True:
        length = packet[offset]
        if length == 0:
            return ".".join(labels), offset + 1
        labels.append(packet[offset + 1:offset + 1 + length].decode("ascii", "replace"))
        offset += 1 + length


def encode_name(name):
    out = b""
    for label in name.rstrip(".").split("."):
        out += bytes([len(label)]) + label.encode("ascii")
    return out + b"\0"


class Dns(socketserver.BaseRequestHandler):
    def handle(self):
        packet, sock = self.request
        ident, flags = struct.unpack(">HH", packet[:4])
        name, end = dns_name(packet, 12)
        qtype, qclass = struct.unpack(">HH", packet[end:end + 4])
        question = packet[12:end + 4]
        data = load()
        answers = []
        lname = name.lower().rstrip(".")
        if qtype == 12 and lname.endswith(".in-addr.arpa"):
            ip = ".".join(reversed(lname[:-len(".in-addr.arpa")].split(".")))
            for host in data.get("ptr", {}).get(ip, []):
                answers.append(struct.pack(">HHIH", 12, 1, 60, len(encode_name(host))) + encode_name(host))
        elif qtype == 1 and lname.endswith("." + ERS_ZONE):
            octets = lname.split(".")[:4]
            reply = data.get("ers", {}).get(".".join(reversed(octets)))
            if reply:
                answers.append(struct.pack(">HHIH", 1, 1, 60, 4) + socket.inet_aton(reply))
        rcode = 0 if answers else 3
        header = struct.pack(">HHHHHH", ident, 0x8400 | (flags & 0x0100) | rcode, 1, len(answers), 0, 0)
        sock.sendto(header + question + b"".join(b"\xc0\x0c" + a for a in answers), self.client_address)


class Orange(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlparse(self.path)
        query = urllib.parse.parse_qs(url.query)
        details = load().get("orange", {}).get(query.get("ipAddress", [""])[0])
        if url.path != "/zinnia_api-ip/ipDetails" or details is None:
            self.send_error(404)
            return
        body = json.dumps({"data": details}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


class TcpServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def serve(server):
    threading.Thread(target=server.serve_forever, daemon=True).start()


def main():
    global ARGS
    p = argparse.ArgumentParser()
    p.add_argument("--data", required=True)
    p.add_argument("--whois-port", type=int, default=25643)
    p.add_argument("--whois-registrar-port", type=int, default=25644)
    p.add_argument("--dns-port", type=int, default=25653)
    p.add_argument("--orange-port", type=int, default=25645)
    p.add_argument("--orange-cert", help="server certificate and key (PEM)")
    p.add_argument("--orange-client-ca", help="CA that signs the accepted client certificates (PEM)")
    ARGS = p.parse_args()
    serve(TcpServer(("127.0.0.1", ARGS.whois_port), WhoisRoot))
    serve(TcpServer(("127.0.0.1", ARGS.whois_registrar_port), WhoisRegistrar))
    serve(socketserver.ThreadingUDPServer(("127.0.0.1", ARGS.dns_port), Dns))
    if ARGS.orange_cert:
        httpd = http.server.ThreadingHTTPServer(("127.0.0.1", ARGS.orange_port), Orange)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(ARGS.orange_cert)
        context.verify_mode = ssl.CERT_REQUIRED
        context.load_verify_locations(ARGS.orange_client_ca)
        httpd.socket = context.wrap_socket(httpd.socket, server_side=True)
        serve(httpd)
    print("ready", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
