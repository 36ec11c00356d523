#!/usr/bin/env python3
"""Stand-in for the GalvoRix catalog server: serves the catalog and the files of the packages in packages/ on 127.0.0.1."""
import hashlib
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PACKAGES = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'packages')
KINDS = ('dff', 'txd')


def read_asset(folder, kind):
    with open(os.path.join(PACKAGES, folder, 'model.' + kind), 'rb') as f:
        return f.read()


def catalog(channel, base):
    packages = []
    for folder in sorted(os.listdir(PACKAGES)):
        with open(os.path.join(PACKAGES, folder, 'package.json'), encoding='utf-8') as f:
            package = json.load(f)
        if package['channel'] != channel:
            continue
        for kind in KINDS:
            data = read_asset(folder, kind)
            package[kind + 'Url'] = '%s/files/%s/model.%s' % (base, folder, kind)
            package[kind + 'Sha256'] = hashlib.sha256(data).hexdigest()
            package[kind + 'Size'] = len(data)
        packages.append(package)
    return {'packages': packages}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        parts = url.path.split('/')
        if url.path == '/api/v1/catalog':
            channel = parse_qs(url.query).get('channel', ['stable'])[0]
            body = json.dumps(catalog(channel, 'http://' + self.headers['Host'])).encode('utf-8')
            self.answer(200, 'application/json', body)
        elif len(parts) == 4 and parts[1] == 'files' and parts[2] in os.listdir(PACKAGES) \
                and parts[3] in ['model.' + kind for kind in KINDS]:
            self.answer(200, 'application/octet-stream', read_asset(parts[2], parts[3][6:]))
        else:
            self.answer(404, 'text/plain', b'not found')

    def answer(self, status, content_type, body):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
    print('catalog stand-in on http://127.0.0.1:%d' % port, flush=True)
    ThreadingHTTPServer(('127.0.0.1', port), Handler).serve_forever()
