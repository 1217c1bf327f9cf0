#!/usr/bin/python3
"""Stand-in for xAI's Grok vision chat API (POST .../chat/completions) on 127.0.0.1.

It answers the request that AngleVision sends: 401 without a bearer key; otherwise it decodes
the JPEG, finds the dark pointer around the pivot at the picture's centre and replies with the
angle it measured (0 to the right, counterclockwise positive), or says in words that it sees no
pointer. Needs PIL (Debian's python3-pil). Point the program at it with
XAI_BASE_URL=http://127.0.0.1:PORT/v1.
"""
import base64
import io
import json
import math
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from PIL import Image


def pointer_angle(jpeg):
    image = Image.open(io.BytesIO(jpeg)).convert('L')
    w, h = image.size
    cx, cy = w / 2.0, h / 2.0
    inner, outer = 0.05 * min(w, h), 0.4 * min(w, h)
    pixels = image.load()
    sx = sy = 0.0
    count = 0
    for y in range(int(cy - outer), int(cy + outer) + 1):
        for x in range(int(cx - outer), int(cx + outer) + 1):
            if not (0 <= x < w and 0 <= y < h) or pixels[x, y] >= 80:
                continue
            dx, dy = x - cx, cy - y
            if inner < math.hypot(dx, dy) < outer:
                sx += dx
                sy += dy
                count += 1
    if count < 50 or math.hypot(sx, sy) < count * 0.3 * inner:
        return None
    return math.degrees(math.atan2(sy, sx))


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        request = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if not self.path.endswith('/chat/completions'):
            return self.answer(404, {'error': 'no such endpoint'})
        auth = self.headers.get('Authorization', '')
        if not auth.startswith('Bearer ') or not auth[7:].strip():
            return self.answer(401, {'error': 'missing bearer key'})
        try:
            body = json.loads(request)
            urls = [part['image_url']['url'] for message in body['messages']
                    if isinstance(message.get('content'), list)
                    for part in message['content'] if part.get('type') == 'image_url']
            jpeg = base64.b64decode(urls[0].split(',', 1)[1])
            angle = pointer_angle(jpeg)
        except (ValueError, KeyError, IndexError, OSError) as error:
            return self.answer(400, {'error': 'bad request: %s' % error})
        if angle is None:
            text = 'I see no pointer at the centre of this picture.'
        else:
            text = '%.1f' % angle
        self.answer(200, {'object': 'chat.completion', 'model': body.get('model', ''),
                          'choices': [{'index': 0, 'finish_reason': 'stop',
                                       'message': {'role': 'assistant', 'content': text}}]})

    def log_message(self, format, *args):
        sys.stderr.write('grok stand-in: ' + format % args + '\n')


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8089
    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    print('Grok vision stand-in on http://127.0.0.1:%d/v1' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
