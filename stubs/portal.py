#!/usr/bin/env python3
"""Stand-in for the Elevate Admin enrollment portal, which can't be had here: only the endpoint that
the setup calls, POST /api/agent/register, over HTTPS on 127.0.0.1. At start it makes a certificate
for localhost with openssl in a temporary folder (no key is kept) and has Mono trust it with
`cert-sync --user`. Each enrollment token that it was started with (or, given none, the one that it
makes and prints) is accepted once; a reply carries a new agent token, device id and expiry.

    python3 stubs/portal.py [--port 8443] [TOKEN ...]

It prints the portal's address, then each enrollment token, then a line for each enrollment.
"""
import argparse, http.server, json, os, secrets, ssl, subprocess, sys, tempfile, threading, time, uuid


class Portal(http.server.BaseHTTPRequestHandler):
    tokens = set()
    lock = threading.Lock()

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            data += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return data

    def do_POST(self):
        if self.path != "/api/agent/register":
            return self.reply(404, {"error": "not found"})
        try:
            body = json.loads(self.body())
            valid = isinstance(body, dict) and all(isinstance(body.get(k), str) and body[k] for k in ("installationId", "hostname"))
        except ValueError:
            valid = False
        if not valid:
            return self.reply(400, {"error": "installationId and hostname are required"})
        scheme, _, token = self.headers.get("Authorization", "").partition(" ")
        with self.lock:
            accepted = scheme == "Bearer" and token in self.tokens
            self.tokens.discard(token)
        if not accepted:
            return self.reply(401, {"error": "enrollment token refused"})
        device = str(uuid.uuid4())
        print(f"enrolled {body['installationId']} ({body['hostname']}) as device {device}", flush=True)
        self.reply(200, {"token": secrets.token_urlsafe(32), "device": device, "expiresAt": int(time.time() * 1000) + 90 * 86400 * 1000})

    def log_message(self, format, *args):
        sys.stderr.write("%s - %s\n" % (self.address_string(), format % args))


def main():
    parser = argparse.ArgumentParser(description="Enrollment portal stand-in")
    parser.add_argument("--port", type=int, default=8443, help="0 picks a free port")
    parser.add_argument("tokens", nargs="*", help="enrollment tokens accepted once each; one is made when none is given")
    args = parser.parse_args()
    Portal.tokens = set(args.tokens or [secrets.token_urlsafe(24)])
    with tempfile.TemporaryDirectory() as folder:
        cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
        # A subject of its own: cert-sync names Mono's trusted certificates by a hash of the subject.
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", key, "-out", cert, "-days", "2",
                        "-subj", f"/CN=localhost/O=portal stand-in {secrets.token_hex(8)}", "-addext", "subjectAltName=DNS:localhost"], check=True, capture_output=True)
        subprocess.run(["cert-sync", "--quiet", "--user", cert], check=True, capture_output=True)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Portal)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"portal https://localhost:{server.server_address[1]}/", flush=True)
    for token in sorted(Portal.tokens):
        print(f"enrollment token {token}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
