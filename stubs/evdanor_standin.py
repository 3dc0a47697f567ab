#!/usr/bin/env python3
"""Stand-in for Evdanor's servers, which cannot be had here (not Evdanor's code).

Upload receiver: a POST stores its body under <dir>/received/<File-Name>; a GET answers 200.
It listens over HTTP, over HTTPS with a certificate of its own CA, and over HTTPS that requires
a client certificate of that CA. Its CA and server certificate are made in <dir> when missing.

On every port it is also the sign-in service and file server, for its one product (PRODUCT):
- onboarding: POST /sso-server/ws/transfer/board answers 201, Location the poll URL, body the
  confirmation URL. That URL answers 302 (the user's login); the page it leads to confirms, with
  ?days=N for a certificate of N days (365 otherwise). The poll URL answers 202 until then, 200
  with PRODUCT after. POST /sso-server/ws/transfer/sign?code= signs the posted PKCS#10 request
  (PEM) of that product once, with the CA, and answers the certificate (PEM).
- renewal, with a client certificate: POST /sso-server/ws/session/openWithCert answers the
  certificate's user and a token; POST /sso-server/api/v2/user/{userId}/cert/sign, with the token
  in the IPLSSOTOKEN cookie, signs the request for that user.
- uploads, with a client certificate of the product: POST /upload/{productId} and
  /{productId}/upload store as above; a File-Name starting with "busy" is first answered 503
  (Retry-After: 1), as a busy server does.
- update: GET /download is <dir>/download/EvdanorTransfer_Setup.msi (made unsigned when missing),
  GET /download_sig its SHA-256 (hex).

    python3 evdanor_standin.py DIR --ca-only
    python3 evdanor_standin.py DIR [--http PORT] [--https PORT] [--mtls PORT] [--sso PORT]
"""
import argparse
import datetime
import hashlib
import ipaddress
import json
import os
import re
import secrets
import ssl
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.x509.oid import NameOID

DAY = datetime.timedelta(days=1)
PRODUCT = {"user": "tampix@acme.example", "productId": "evdproduct", "owner": "Acme", "productName": "acme-transfer"}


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


def subject_of(csr_pem):
    """A PKCS#10 request (PEM) and its (CN, OU) when its signature holds, else None."""
    csr = x509.load_pem_x509_csr(csr_pem)
    if not csr.is_signature_valid:
        return None
    names = [csr.subject.get_attributes_for_oid(oid) for oid in (NameOID.COMMON_NAME, NameOID.ORGANIZATIONAL_UNIT_NAME)]
    return csr, tuple(n[0].value if n else None for n in names)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    folder = None
    ca = None
    boards = {}  # onboarding code -> days of its certificate once confirmed, None before
    tokens = {}  # renewal session token -> user
    busy = set()  # File-Names already answered 503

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

    def client(self):
        """(CN, OU) of the client certificate, None without one."""
        cert = getattr(self.connection, "getpeercert", lambda: None)()
        if not cert:
            return None
        names = dict(pair for rdn in cert["subject"] for pair in rdn)
        return names.get("commonName"), names.get("organizationalUnitName")

    def sign(self, csr_pem, user, days):
        checked = subject_of(csr_pem)
        if not checked or checked[1] != (user, PRODUCT["productId"]):
            self.answer(400, "request not signed or not for this user and product")
            return
        cert = issue(self.ca[0], self.ca[1], checked[0].subject, checked[0].public_key(), days)
        self.answer(200, cert.public_bytes(serialization.Encoding.PEM))

    def do_GET(self):
        url = urlsplit(self.path)
        poll = re.fullmatch(r"/sso-server/ws/transfer/poll/(\w+)", url.path)
        confirm = re.fullmatch(r"/sso-server/transfer/confirm/(\w+)(/accept)?", url.path)
        if poll:
            code = poll.group(1)
            if code not in self.boards:
                self.answer(404, "unknown onboarding")
            elif self.boards[code] is None:
                self.answer(202, "waiting for the user")
            else:
                self.answer(200, json.dumps(PRODUCT))
        elif confirm and confirm.group(1) in self.boards and not confirm.group(2):
            self.answer(302, "", {"Location": url.path + "/accept" + ("?" + url.query if url.query else "")})
        elif confirm and confirm.group(1) in self.boards:
            self.boards[confirm.group(1)] = int(parse_qs(url.query).get("days", ["365"])[0])
            self.answer(200, "onboarding confirmed")
        elif url.path in ("/download", "/download_sig"):
            with open(os.path.join(self.folder, "download", "EvdanorTransfer_Setup.msi"), "rb") as f:
                data = f.read()
            self.answer(200, data if url.path == "/download" else hashlib.sha256(data).hexdigest() + "\n")
        else:
            self.answer(200, "ok")

    def do_POST(self):
        data = self.body()
        url = urlsplit(self.path)
        renew = re.fullmatch(r"/sso-server/api/v2/user/([^/]+)/cert/sign", url.path)
        upload = re.fullmatch(r"/upload/([^/]+)|/([^/]+)/upload", url.path)
        if url.path == "/sso-server/ws/transfer/board":
            code = secrets.token_hex(8)
            self.boards[code] = None
            base = "https://" + self.headers["Host"]
            self.answer(201, base + "/sso-server/transfer/confirm/" + code,
                        {"Location": base + "/sso-server/ws/transfer/poll/" + code})
            return
        if url.path == "/sso-server/ws/transfer/sign":
            code = parse_qs(url.query).get("code", [""])[0]
            if self.boards.get(code) is None:
                self.answer(403, "onboarding not confirmed")
            else:
                self.sign(data, PRODUCT["user"], self.boards.pop(code))
            return
        if url.path == "/sso-server/ws/session/openWithCert":
            if not self.client():
                self.answer(401, "client certificate required")
                return
            token = secrets.token_hex(16)
            self.tokens[token] = self.client()[0]
            self.answer(200, json.dumps({"user": {"uuid": self.client()[0]}, "token": token}))
            return
        if renew:
            cookie = re.search(r"IPLSSOTOKEN=(\w+)", self.headers.get("Cookie", ""))
            if not cookie or self.tokens.get(cookie.group(1)) != renew.group(1):
                self.answer(401, "no session for this user")
            else:
                self.sign(data, renew.group(1), 365)
            return
        if upload and self.client():
            if self.client()[1] != (upload.group(1) or upload.group(2)):
                self.answer(403, "certificate not of this product")
                return
            if self.headers.get("File-Name", "").startswith("busy") and self.headers["File-Name"] not in self.busy:
                self.busy.add(self.headers["File-Name"])
                self.answer(503, "busy", {"Retry-After": "1"})
                return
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
        # The handshake is left to each request's thread (its first read), so a client that never
        # makes one holds up no other.
        server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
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
    parser.add_argument("--sso", type=int)
    args = parser.parse_args()
    make_ca(args.dir)
    if args.ca_only:
        return
    Handler.folder = args.dir
    Handler.ca = load_ca(args.dir)
    installer = os.path.join(args.dir, "download", "EvdanorTransfer_Setup.msi")
    if not os.path.exists(installer):
        os.makedirs(os.path.dirname(installer), exist_ok=True)
        with open(installer, "wb") as f:
            f.write(b"Evdanor stand-in installer, not signed\n")
    if args.http:
        serve(args.http, Handler)
    if args.https:
        serve(args.https, Handler, tls_context(args.dir, False))
    if args.mtls:
        serve(args.mtls, Handler, tls_context(args.dir, True))
    if args.sso:
        serve(args.sso, Handler, tls_context(args.dir, False))
    threading.Event().wait()


if __name__ == "__main__":
    main()
