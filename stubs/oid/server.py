#!/usr/bin/env python3
# Stand-in for an online OID repository: on 127.0.0.1:8731, GET /<oid> answers the OID's
# description (plain text) from oids.txt beside this file ("oid<TAB>description" lines), 404 for others.
import http.server, os
here = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(here, 'oids.txt'), encoding='utf-8') as f:
    oids = dict(l.rstrip('\n').split('\t', 1) for l in f if '\t' in l)

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        desc = oids.get(self.path.strip('/'))
        body = (desc or 'Unknown OID').encode()
        self.send_response(200 if desc else 404)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass

http.server.ThreadingHTTPServer(('127.0.0.1', 8731), Handler).serve_forever()
