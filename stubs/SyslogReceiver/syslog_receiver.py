#!/usr/bin/env python3
# Stands in for a syslog server (the receiver LogForwarder forwards to): a UDP listener that
# appends each datagram it gets, as one UTF-8 line, to a file (or standard output).
# Usage: syslog_receiver.py [--host 127.0.0.1] [--port 514] [--out FILE]
import argparse
import socket
import sys

parser = argparse.ArgumentParser()
parser.add_argument("--host", default="127.0.0.1")
parser.add_argument("--port", type=int, default=514)
parser.add_argument("--out", default="-")
args = parser.parse_args()

sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind((args.host, args.port))
out = sys.stdout if args.out == "-" else open(args.out, "a", encoding="utf-8")
while True:
    data, _ = sock.recvfrom(65535)
    out.write(data.decode("utf-8", "replace").rstrip("\r\n") + "\n")
    out.flush()
