#!/usr/bin/env python3
"""Stand-in for the hosts CID Info Provider reads: the web server that holds a package,
store.playstation.com and a0.ww.np.dl.playstation.net. It serves the files of one folder by URL
path, whatever the host: HEAD answers Content-Length, a Range answers 206 with those bytes, a
missing file 404. As an HTTP proxy it answers CONNECT with 200 and then speaks TLS with a
certificate for both host names, made at first start in stubs/out with a CA that each start
trusts for Mono by cert-sync --user. Usage: server.py FOLDER; prints the port it listens on."""
import http.server
import os
import ssl
import subprocess
import sys
import urllib.parse

OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "out")
HOSTS = ("store.playstation.com", "a0.ww.np.dl.playstation.net")


def make_certificate():
    ca, key, host = (os.path.join(OUT, name) for name in ("ca.pem", "ca.key", "host.pem"))
    if not os.path.exists(host):
        os.makedirs(OUT, exist_ok=True)
        openssl = ["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650"]
        quiet = {"check": True, "stderr": subprocess.DEVNULL}
        subprocess.run(openssl + ["-keyout", key, "-out", ca, "-subj", "/CN=Stand-in CA " + os.urandom(4).hex()], **quiet)
        subprocess.run(openssl + ["-keyout", os.path.join(OUT, "host.key"), "-out", host + ".tmp",
                                  "-CA", ca, "-CAkey", key, "-subj", "/CN=" + HOSTS[0],
                                  "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                       **quiet)
        os.rename(host + ".tmp", host)
    # Each start trusts this checkout's CA, in place of any other that cert-sync trusted before.
    subprocess.run(["cert-sync", "--quiet", "--user", ca], check=True)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def handle(self):
        try:
            super().handle()
        except ConnectionResetError:  # the program closes a ranged read before its last byte
            pass

    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.connection = TLS.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")

    def do_HEAD(self):
        self.do_GET(head=True)

    def do_GET(self, head=False):
        path = os.path.join(FOLDER, urllib.parse.urlsplit(self.path).path.lstrip("/"))
        if not os.path.isfile(path):
            return self.send_error(404)
        with open(path, "rb") as f:
            data = f.read()
        ranged = self.headers.get("Range")
        if ranged:
            first, last = ranged.split("=")[1].split("-")
            data = data[int(first):int(last) + 1]
        self.send_response(206 if ranged else 200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if not head:
            self.wfile.write(data)


if __name__ == "__main__":
    FOLDER = sys.argv[1]
    make_certificate()
    TLS = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    TLS.load_cert_chain(os.path.join(OUT, "host.pem"), os.path.join(OUT, "host.key"))
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
