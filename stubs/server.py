#!/usr/bin/env python3
"""STAND-IN for the servers GhostSentinel talks to, for tests and tries on this machine only.

One HTTPS server on 127.0.0.1:443 answers for both names the launcher uses:
- updates.example (UpdateCore.Origin): the licence server (/license/...) and the licensed
  downloads (/licensed/...). Both always refuse with HTTP 403 and a message: this stand-in never
  grants a licence. It also serves /launcher-release.signed.json, the signed "launcher-release"
  document of the self-update, signed at request time with the stand-in publisher key
  (publisher-key.pem beside this file).
- launcher-host.example: the launcher binary that document names (--launcher, offered as
  --version). With --corrupt it serves that binary with one byte changed, so its hash differs
  from the signed one.

Start and stop it with stubs/server.sh, which makes the certificate and points both names here.
"""
import argparse
import base64
import hashlib
import http.server
import json
import os
import ssl
import subprocess

HERE = os.path.dirname(os.path.abspath(__file__))
REFUSAL = 'Лицензия отклонена: тестовый сервер GhostSentinel не выдаёт лицензий.'.encode('utf-8')
BINARY = 'GhostSentinel.exe'


def signed(kind, payload):
    """The envelope ReleaseTrust.Verify reads: RS256 over "GhostSentinel.signed.v1\\n" + kind + "\\n" + payload."""
    message = b'GhostSentinel.signed.v1\n' + kind.encode() + b'\n' + payload
    signature = subprocess.run(['openssl', 'dgst', '-sha256', '-sign', os.path.join(HERE, 'publisher-key.pem')],
                               input=message, capture_output=True, check=True).stdout
    with open(os.path.join(HERE, '..', 'resources', 'release-trust.json'), encoding='utf-8') as f:
        key_id = json.load(f)['keyId']
    return json.dumps({'schema': 1, 'algorithm': 'RS256', 'keyId': key_id, 'kind': kind,
                       'payload': base64.b64encode(payload).decode(),
                       'signature': base64.b64encode(signature).decode()}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body, kind='text/plain; charset=utf-8'):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if self.path.startswith('/license/'):
            return self.answer(403, REFUSAL)
        self.answer(404, b'Not found')

    def do_GET(self):
        host = (self.headers.get('Host') or '').split(':')[0]
        if host == 'updates.example' and self.path.startswith('/licensed/'):
            return self.answer(403, REFUSAL)
        if host == 'updates.example' and self.path == '/launcher-release.signed.json':
            with open(options.launcher, 'rb') as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            payload = json.dumps({'version': options.version, 'sha256': digest,
                                  'url': 'https://launcher-host.example/' + BINARY}).encode()
            return self.answer(200, signed('launcher-release', payload), 'application/json')
        if host == 'launcher-host.example' and self.path == '/' + BINARY:
            with open(options.launcher, 'rb') as f:
                binary = bytearray(f.read())
            if options.corrupt:
                binary[-1] ^= 1
            return self.answer(200, bytes(binary), 'application/octet-stream')
        self.answer(404, b'Not found')


if __name__ == '__main__':
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--cert', required=True)
    parser.add_argument('--key', required=True)
    parser.add_argument('--launcher', required=True, help='the launcher binary offered as the release')
    parser.add_argument('--version', required=True, help='the version the release document gives it')
    parser.add_argument('--corrupt', action='store_true', help='serve the binary with one byte changed')
    options = parser.parse_args()
    server = http.server.ThreadingHTTPServer(('127.0.0.1', 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(options.cert, options.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
