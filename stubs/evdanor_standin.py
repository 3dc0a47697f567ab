#!/usr/bin/env python3
"""Stand-in for Evdanor's servers, which cannot be had here (not Evdanor's code).

Upload receiver: a POST stores its body under <dir>/received/<File-Name>; a GET answers 200.
It listens over HTTP, over HTTPS with a certificate of its own CA, and over HTTPS that requires
a client certificate of that CA. Its CA and server certificate are made in <dir> when missing.

    python3 evdanor_standin.py DIR --ca-only
    python3 evdanor_standin.py DIR [--http PORT] [--https PORT] [--mtls PORT]
"""
import argparse
import datetime
import ipaddress
import os
import ssl
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.x509.oid import NameOID

DAY = datetime.timedelta(days=1)


def _write_key(path, key):
    with open(path, "wb") as f:
        f.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.TraditionalOpenSSL,
                                  serialization.NoEncryption()))


def _write_cert(path, cert):
    with open(path, "wb") as f:
        f.write(cert.public_bytes(serialization.Encoding.PEM))


def load_ca(folder):
    with open(os.path.join(folder, "ca.key"), "rb") as f:
        key = serialization.load_pem_private_key(f.read(), None)
    with open(os.path.join(folder, "ca.pem"), "rb") as f:
        cert = x509.load_pem_x509_certificate(f.read())
    return key, cert


def issue(ca_key, ca_cert, subject, public_key, days, server_names=None):
    """Signs a certificate for public_key with the CA."""
    now = datetime.datetime.utcnow()
    builder = (x509.CertificateBuilder().subject_name(subject).issuer_name(ca_cert.subject)
               .public_key(public_key).serial_number(x509.random_serial_number())
               .not_valid_before(now - DAY).not_valid_after(now + days * DAY)
               .add_extension(x509.BasicConstraints(ca=False, path_length=None), critical=True))
    if server_names:
        names = [x509.DNSName(n) for n in server_names if not n[0].isdigit()]
        names += [x509.IPAddress(ipaddress.ip_address(n)) for n in server_names if n[0].isdigit()]
        builder = builder.add_extension(x509.SubjectAlternativeName(names), critical=False)
    return builder.sign(ca_key, hashes.SHA256())


def make_ca(folder):
    """Makes the CA and the server certificate (localhost, 127.0.0.1) unless they exist."""
    os.makedirs(folder, exist_ok=True)
    if os.path.exists(os.path.join(folder, "server.pem")):
        return
    ca_key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "Evdanor stand-in CA")])
    now = datetime.datetime.utcnow()
    ca_cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(ca_key.public_key())
               .serial_number(x509.random_serial_number()).not_valid_before(now - DAY)
               .not_valid_after(now + 3650 * DAY)
               .add_extension(x509.BasicConstraints(ca=True, path_length=None), critical=True)
               .sign(ca_key, hashes.SHA256()))
    _write_key(os.path.join(folder, "ca.key"), ca_key)
    _write_cert(os.path.join(folder, "ca.pem"), ca_cert)
    key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    cert = issue(ca_key, ca_cert, x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "localhost")]),
                 key.public_key(), 825, ["localhost", "127.0.0.1"])
    _write_key(os.path.join(folder, "server.key"), key)
    _write_cert(os.path.join(folder, "server.pem"), cert)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    folder = None

    def log_message(self, fmt, *args):
        pass

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def answer(self, status, body=b"", headers=None):
        if isinstance(body, str):
            body = body.encode()
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.answer(200, "ok")

    def do_POST(self):
        data = self.body()
        name = self.headers.get("File-Name")
        if not name:
            self.answer(400, "File-Name missing")
            return
        received = os.path.join(self.folder, "received")
        os.makedirs(received, exist_ok=True)
        with open(os.path.join(received, os.path.basename(name)), "wb") as f:
            f.write(data)
        self.answer(200, "stored")


def serve(port, handler, context=None):
    server = ThreadingHTTPServer(("127.0.0.1", port), handler)
    if context:
        server.socket = context.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


def tls_context(folder, client_certificate):
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(folder, "server.pem"), os.path.join(folder, "server.key"))
    if client_certificate:
        context.verify_mode = ssl.CERT_REQUIRED
        context.load_verify_locations(os.path.join(folder, "ca.pem"))
    return context


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("dir")
    parser.add_argument("--ca-only", action="store_true")
    parser.add_argument("--http", type=int)
    parser.add_argument("--https", type=int)
    parser.add_argument("--mtls", type=int)
    args = parser.parse_args()
    make_ca(args.dir)
    if args.ca_only:
        return
    Handler.folder = args.dir
    if args.http:
        serve(args.http, Handler)
    if args.https:
        serve(args.https, Handler, tls_context(args.dir, False))
    if args.mtls:
        serve(args.mtls, Handler, tls_context(args.dir, True))
    threading.Event().wait()


if __name__ == "__main__":
    main()
