#!/usr/bin/python3
"""Stand-in for the mail server, for local runs and tests: not a mail server of its own, but
Debian's python3-aiosmtpd with STARTTLS and AUTH, saving each message it accepts to a maildir.

Usage: smtp_standin.py --port 8025 --maildir data/maildir --cert data/mail-tls/localhost.crt
       --key data/mail-tls/localhost.key --user torrerio@company.example --password '<SMTP_PASSWORD>'
"""
import argparse
import ssl
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult, LoginPassword

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8025)
parser.add_argument("--maildir", default="data/maildir")
parser.add_argument("--cert", default="data/mail-tls/localhost.crt")
parser.add_argument("--key", default="data/mail-tls/localhost.key")
parser.add_argument("--user", default="torrerio@company.example")
parser.add_argument("--password", default="<SMTP_PASSWORD>")
args = parser.parse_args()

context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(args.cert, args.key)
# Mono's TLS client offers old signature algorithms only.
context.set_ciphers("DEFAULT@SECLEVEL=0")


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = (isinstance(auth_data, LoginPassword)
          and auth_data.login.decode() == args.user and auth_data.password.decode() == args.password)
    return AuthResult(success=ok)


controller = Controller(Mailbox(args.maildir), hostname="127.0.0.1", port=args.port,
                        server_hostname="localhost", tls_context=context, require_starttls=True,
                        auth_required=True, auth_require_tls=True, authenticator=authenticate)
controller.start()
print("Mail stand-in listening on localhost:%d, messages to %s" % (args.port, args.maildir), flush=True)
threading.Event().wait()
