#!/usr/bin/env python3
"""Stand-in for the push notification API that AlertService posts to; not the real service.

Python 3 standard library only. Listens on 127.0.0.1:<port>. POST /fcmpushs/:
  401 unless the Authorization header equals --token,
  400 unless the body is JSON with target_channel, custom_sender and message,
  else 200, and the JSON is appended as one line to --out.
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    ap = argparse.ArgumentParser(description='Push API stand-in')
    ap.add_argument('--port', type=int, default=8090)
    ap.add_argument('--token', required=True)
    ap.add_argument('--out', default='pushes.jsonl')
    args = ap.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def do_POST(self):
            if self.path.rstrip('/') != '/fcmpushs':
                return self.reply(404)
            if self.headers.get('Authorization') != args.token:
                return self.reply(401)
            body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
            try:
                data = json.loads(body)
            except ValueError:
                return self.reply(400)
            if not isinstance(data, dict) or not all(k in data for k in ('target_channel', 'custom_sender', 'message')):
                return self.reply(400)
            with open(args.out, 'a', encoding='utf-8') as f:
                f.write(json.dumps(data, ensure_ascii=False) + '\n')
            self.reply(200)

        def reply(self, code):
            self.send_response(code)
            self.send_header('Content-Length', '0')
            self.end_headers()

    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print(f'Push API stand-in listening on 127.0.0.1:{args.port}', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
