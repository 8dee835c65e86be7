#!/usr/bin/env python3
"""Stand-in for the SMTP server that AlertService sends e-mail through; not the real service.

Runs Debian's aiosmtpd (python3-aiosmtpd, so start it with /usr/bin/python3) on 127.0.0.1:<port>
with STARTTLS on a localhost certificate (made with openssl into --cert-dir when missing; TLS 1.0
allowed, as Mono's SmtpClient speaks no newer), AUTH required and checked against --user and
--password, and every accepted mail kept in the Maildir folder --maildir.
Mono trusts the certificate after: cert-sync --user <cert-dir>/cert.pem
"""
import argparse
import os
import ssl
import subprocess
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult


def make_certificate(cert_dir):
    cert, key = os.path.join(cert_dir, 'cert.pem'), os.path.join(cert_dir, 'key.pem')
    if not (os.path.exists(cert) and os.path.exists(key)):
        os.makedirs(cert_dir, exist_ok=True)
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '365',
                        '-keyout', key, '-out', cert, '-subj', f'/CN=localhost/O=SMTP stand-in {int(time.time())}',
                        '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1'],
                       check=True, capture_output=True)
    return cert, key


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    ap = argparse.ArgumentParser(description='SMTP stand-in')
    ap.add_argument('--port', type=int, default=2525)
    ap.add_argument('--user', required=True)
    ap.add_argument('--password', required=True)
    ap.add_argument('--maildir', default='maildir')
    ap.add_argument('--cert-dir', default=os.path.join(here, 'smtp_cert'))
    args = ap.parse_args()

    cert, key = make_certificate(args.cert_dir)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.minimum_version = ssl.TLSVersion.TLSv1
    context.set_ciphers('DEFAULT:@SECLEVEL=0')
    context.load_cert_chain(cert, key)

    def authenticate(server, session, envelope, mechanism, auth_data):
        ok = (auth_data.login.decode() == args.user and auth_data.password.decode() == args.password)
        return AuthResult(success=ok)

    controller = Controller(Mailbox(args.maildir), hostname='127.0.0.1', port=args.port,
                            tls_context=context, require_starttls=True,
                            authenticator=authenticate, auth_required=True)
    controller.start()
    print(f'SMTP stand-in listening on 127.0.0.1:{args.port}, certificate {cert}', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main()
