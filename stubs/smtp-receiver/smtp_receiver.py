#!/usr/bin/env python3
"""Stand-in for the mail server the web server sends through (one-time passwords by e-mail): a
small SMTP receiver on loopback that accepts every message and writes it, as received, to a file
in the output folder (one .eml file per message). Nothing is relayed anywhere.

    python3 smtp_receiver.py [port [output_folder]]     (defaults: 2525, ./mail)
"""
import os
import socketserver
import sys
import time

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 2525
OUTPUT = sys.argv[2] if len(sys.argv) > 2 else "mail"


class SmtpHandler(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode("ascii"))

    def handle(self):
        self.reply("220 localhost SMTP receiver")
        while True:
            line = self.rfile.readline()
            if not line:
                return
            command = line.decode("ascii", "replace").strip()
            verb = command[:4].upper()
            if verb in ("HELO", "EHLO"):
                self.reply("250 localhost")
            elif verb in ("MAIL", "RCPT", "RSET", "NOOP"):
                self.reply("250 OK")
            elif verb == "DATA":
                self.reply("354 End data with <CR><LF>.<CR><LF>")
                lines = []
                while True:
                    data = self.rfile.readline()
                    if not data or data in (b".\r\n", b".\n"):
                        break
                    lines.append(data[1:] if data.startswith(b"..") else data)
                os.makedirs(OUTPUT, exist_ok=True)
                path = os.path.join(OUTPUT, "%d-%d.eml" % (time.time() * 1000, os.getpid()))
                with open(path + ".tmp", "wb") as f:
                    f.writelines(lines)
                os.replace(path + ".tmp", path)
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 Bye")
                return
            else:
                self.reply("502 Command not implemented")


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    with Server(("127.0.0.1", PORT), SmtpHandler) as server:
        server.serve_forever()
