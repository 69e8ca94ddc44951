#!/usr/bin/python3
"""Stand-in for the mail servers (smtp.gmail.com, smtps.aruba.it): Debian's aiosmtpd on
127.0.0.1 with STARTTLS required, accepting only the given login and password, and keeping each
message as a file in a Maildir folder (<maildir>/new)."""
import argparse, ssl, time
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=587)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--maildir", required=True)
    args = parser.parse_args()

    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = auth_data.login.decode() == args.user and auth_data.password.decode() == args.password
        return AuthResult(success=ok)

    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(args.cert, args.key)
    # Mono's TLS client offers only SHA-1 signature algorithms, which OpenSSL refuses above level 0.
    context.set_ciphers("DEFAULT:@SECLEVEL=0")
    controller = Controller(Mailbox(args.maildir), hostname="127.0.0.1", port=args.port,
                            tls_context=context, require_starttls=True,
                            authenticator=authenticator, auth_required=True)
    controller.start()
    try:
        while True:
            time.sleep(3600)
    finally:
        controller.stop()


if __name__ == "__main__":
    main()
