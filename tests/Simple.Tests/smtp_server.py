# Test launcher: an aiosmtpd SMTP server on 127.0.0.1 with AUTH LOGIN for one user, delivering
# into a Maildir. Usage: smtp_server.py PORT MAILDIR USER PASSWORD. Prints "ready", then serves
# until its standard input closes.
import asyncio
import os
import pwd
import sys

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import SMTP, AuthResult

port, maildir, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]

if os.getuid() == 0:
    nobody = pwd.getpwnam("nobody")
    os.setgid(nobody.pw_gid)
    os.setuid(nobody.pw_uid)


class LineByLineSMTP(SMTP):
    """Writes a multi-line reply a line at a time, pausing after each "250-" line, so a client
    must read on until the reply's last line."""

    async def push(self, status):
        await super().push(status)
        if isinstance(status, str) and status.startswith("250-"):
            await asyncio.sleep(0.05)


class LineByLineController(Controller):
    def factory(self):
        return LineByLineSMTP(self.handler, **self.SMTP_kwargs)


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = auth_data.login.decode() == user and auth_data.password.decode() == password
    return AuthResult(success=ok, handled=False)


controller = LineByLineController(Mailbox(maildir), hostname="127.0.0.1", port=port,
                                  authenticator=authenticate, auth_require_tls=False)
controller.start()
print("ready", flush=True)
sys.stdin.read()
controller.stop()
