#!/usr/bin/env python3
"""Stand-in for the provider's panel: serves script/client.php, an OpenVPN client profile for the
server named in the query, on 127.0.0.1. Usage: panel.py PORT (0 picks a free port). Its first
line of output is the URL to put into PanelUrl."""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit


class Panel(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/script/client.php":
            return self.answer(404, "not found\n")
        query = parse_qs(url.query)
        if "ip" not in query:
            return self.answer(400, "ip is required\n")
        host, name = query["ip"][0], query.get("name", [""])[0]
        self.answer(200, f"# {name}\nclient\ndev tun\nproto udp\nremote {host} 1194\n"
                         "resolv-retry infinite\nnobind\npersist-key\npersist-tun\nauth-user-pass\nverb 3\n")

    def answer(self, status, text):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/x-openvpn-profile" if status == 200 else "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Panel)
print(f"http://127.0.0.1:{server.server_port}", flush=True)
server.serve_forever()
