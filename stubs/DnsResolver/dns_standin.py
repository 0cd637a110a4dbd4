#!/usr/bin/env python3
"""Stand-in for the public DNS resolvers that DnsBenchmark (Core/Network) queries over UDP (DnsProviders' servers,
the adapter's own DNS). Listens on 127.0.0.1 at the port of SOLRITRA_NET_LOCAL (ip:port), or argv[1] as ip:port, and
answers each standard query: the same ID and question, QR/RA set, RCODE 0, and for type A one record pointing at
127.0.0.1 (everything here lives on this machine). Malformed packets get no answer.
Start: SOLRITRA_NET_LOCAL=127.0.0.1:18053 python3 stubs/DnsResolver/dns_standin.py"""
import os, socket, struct, sys

host, port = (sys.argv[1] if len(sys.argv) > 1 else os.environ.get("SOLRITRA_NET_LOCAL", "127.0.0.1:18053")).rsplit(":", 1)


def answer(q):
    if len(q) < 12:
        return None
    ident, flags, qd = struct.unpack(">HHH", q[:6])
    if flags & 0x8000 or qd != 1:
        return None
    i = 12
    while i < len(q) and q[i]:
        i += q[i] + 1
    if i + 5 > len(q):
        return None
    question = q[12:i + 5]
    qtype = struct.unpack(">H", q[i + 1:i + 3])[0]
    records = b""
    if qtype == 1:  # A: name pointer to the question, IN, TTL 60, 4 bytes
        records = struct.pack(">HHHIH", 0xC00C, 1, 1, 60, 4) + socket.inet_aton("127.0.0.1")
    header = struct.pack(">HHHHHH", ident, 0x8000 | (flags & 0x0100) | 0x0080, 1, 1 if records else 0, 0, 0)
    return header + question + records


sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
sock.bind((host, int(port)))
print(f"DNS stand-in on {host}:{port}/udp", flush=True)
while True:
    data, peer = sock.recvfrom(512)
    reply = answer(data)
    if reply:
        sock.sendto(reply, peer)
