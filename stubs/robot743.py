#!/usr/bin/python3
"""Stand-in for the Robot743 board (STM32H743 arm controller) and the F407 pulse monitor.

It opens a pseudo-terminal for each board and links it where the program looks for USB serial
ports: /dev/ttyACM_Robot743 and /dev/ttyACM_Robot407 unless given. Mono needs
LD_PRELOAD=stubs/ptyioctl.so to open a pseudo-terminal as a serial port.

The 743 speaks the program's protocol: byte 7 ping -> >Hy: ident, byte 1 resume, byte 8 abort,
every text line -> handled, then ACK (byte 6). Joints move at once (no motion planning); a
Cartesian move is only echoed as >CART:. M997 puts a board into DFU: it stops answering and a
marker file NAME.dfu-mode appears in the DFU folder (--dfu-dir or ROBO_DFU_DIR) for the
STM32_Programmer_CLI stand-in, which removes it again after a write with -rst.
With --picture FILE it draws what a camera aimed at J6 sees whenever C changes (needs PIL).
"""
import argparse
import math
import os
import pty
import re
import select
import signal
import sys
import time
import tty

ACK = b'\x06'
AXES = 'XYZABC'
WORD = re.compile(r'([A-Z])\s*([-+]?(?:\d+\.?\d*|\.\d+))')


def fmt(value):
    return ('%.3f' % value).rstrip('0').rstrip('.')


class Board:
    def __init__(self, name, link, dfu_dir, picture=None):
        self.name = name
        self.link = link
        self.dfu_dir = dfu_dir
        self.picture = picture
        self.master, self.slave = pty.openpty()
        tty.setraw(self.slave)
        os.set_blocking(self.master, False)
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)
        self.rx = b''
        self.joints = dict.fromkeys(AXES, 0.0)
        self.zero = dict.fromkeys(AXES, 0.0)
        self.settings = {}
        self.records = []
        self.absolute = True
        self.cartesian = False
        self.hold = False
        self.pending = []
        self.timers = []
        if picture:
            self.draw()

    @property
    def marker(self):
        return os.path.join(self.dfu_dir, self.name + '.dfu-mode')

    def in_dfu(self):
        return os.path.exists(self.marker)

    def send(self, data):
        try:
            os.write(self.master, data)
        except OSError:
            pass

    def say(self, text):
        self.send(text.encode() + b'\r\n')

    def setting(self, code, axis, default=0.0):
        return self.settings.get(code, {}).get(axis, default)

    def feed(self, data):
        if self.in_dfu():
            return
        for byte in data:
            if byte == 7:
                self.ping()
            elif byte == 1:
                if self.hold:
                    self.hold = False
                    self.send(ACK)
                    self.drain()
            elif byte == 8:
                self.hold = False
                self.pending = []
                self.timers = [t for t in self.timers if t[2] != 'ack']
            elif byte in (10, 13):
                if self.rx:
                    line = self.rx.decode(errors='replace').strip()
                    self.rx = b''
                    if self.waiting():
                        self.pending.append(line)
                    else:
                        self.line(line)
            elif byte >= 32:
                self.rx += bytes([byte])

    def waiting(self):
        # An M0 hold, a G4 dwell whose ACK is still due or a pending G28: lines wait until it ends.
        return self.hold or any(t[2] in ('ack', 'home') for t in self.timers)

    def drain(self):
        while self.pending and not self.waiting():
            self.line(self.pending.pop(0))

    def ping(self):
        self.say('>Hy: Robot743 stand-in V1.000 ' + self.name)

    def tick(self):
        now = time.monotonic()
        due = [t for t in self.timers if t[0] <= now]
        self.timers = [t for t in self.timers if t[0] > now]
        for _, action, _ in due:
            action()
        if due:
            self.drain()

    def line(self, text):
        head, _, payload = text.partition(';')
        words = {k: float(v) for k, v in WORD.findall(head.upper())}
        parts = head.upper().split()
        code = parts[0] if parts else ''
        if self.name != 'H743':
            if code == 'M997':
                self.enter_dfu()
            return
        if code == 'M997':
            self.enter_dfu()
            return
        if code == 'M0':
            self.hold = True
            return
        if code == 'G4':
            self.timers.append((time.monotonic() + words.get('P', 0.0) / 1000.0, lambda: self.send(ACK), 'ack'))
            return
        self.send(ACK)
        if code == 'G90':
            self.absolute = True
        elif code == 'G91':
            self.absolute = False
        elif code == 'M211':
            self.cartesian = words.get('S', 0.0) == 1.0
        elif code in ('G0', 'G1', 'G00', 'G01'):
            self.move(words)
        elif code == 'G28':
            homed = [a for a in AXES if a in words] or list('XYZ')
            self.timers.append((time.monotonic() + 0.3, lambda: self.home(homed), 'home'))
        elif code == 'M218':
            self.zero = dict(self.joints)
            self.say('>PC: ZERO ' + ' '.join('%s=0/0/0' % a for a in AXES))
        elif code == 'M762' and words.get('P') == 666.0:
            if words.get('S') == 0.0:
                self.records = []
            elif payload:
                self.records.append(payload)
        elif code == 'M761':
            for record in self.records:
                self.say('>SOAP: ' + record)
            self.say('>SOAP: END %d records' % len(self.records))
        elif re.fullmatch(r'M\d+', code):
            self.settings.setdefault(code, {}).update((a, words[a]) for a in AXES if a in words)

    def move(self, words):
        if self.cartesian or words.get('S') == 1.0:
            self.say('>CART: ' + ' '.join('%s%s' % (a, fmt(words[a])) for a in 'XYZF' if a in words))
            return
        old_c = self.joints['C']
        for a in AXES:
            if a in words:
                self.joints[a] = words[a] if self.absolute else self.joints[a] + words[a]
        self.report()
        if self.picture and self.joints['C'] != old_c:
            self.draw()

    def home(self, axes):
        for a in axes:
            self.joints[a] = 0.0 if self.setting('M212', a) else self.setting('M216', a)
        self.say('>HOME: %s DONE' % ''.join(axes))
        self.report()

    def report(self):
        self.say('>PO:' + ':'.join('%s%.3f' % (a, self.joints[a]) for a in AXES))
        counts = []
        pwm = []
        for a in AXES:
            scale = self.setting('M92', a, 80.0)
            if self.setting('M212', a):
                counts.append('%s=0/0/0' % a)
                sign = -1.0 if self.setting('M94', a) else 1.0
                pwm.append('%s=%d' % (a, round(self.setting('M216', a, 1500.0) + sign * self.joints[a] * scale)))
            else:
                n = round((self.joints[a] - self.zero[a]) * scale)
                counts.append('%s=%d/%d/0' % (a, n, n))
                pwm.append('%s=0' % a)
        self.say('>PC: ' + ' '.join(counts))
        self.say('>PW: ' + ' '.join(pwm))

    def enter_dfu(self):
        os.makedirs(self.dfu_dir, exist_ok=True)
        with open(self.marker, 'w') as f:
            f.write('in DFU\n')
        self.hold = False
        self.pending = []
        self.timers = []

    def draw(self):
        from PIL import Image, ImageDraw
        w, h = 640, 480
        cx, cy = w // 2, h // 2
        image = Image.new('RGB', (w, h), 'white')
        pen = ImageDraw.Draw(image)
        for deg in range(-180, 180, 10):
            inner = 200 if deg % 30 else 190
            a = math.radians(deg)
            pen.line([(cx + inner * math.cos(a), cy - inner * math.sin(a)),
                      (cx + 220 * math.cos(a), cy - 220 * math.sin(a))], fill=(150, 150, 170), width=2)
            if deg % 30 == 0:
                pen.text((cx + 232 * math.cos(a) - 8, cy - 232 * math.sin(a) - 6), str(deg), fill=(150, 150, 170))
        a = math.radians(self.joints['C'])
        pen.line([(cx, cy), (cx + 170 * math.cos(a), cy - 170 * math.sin(a))], fill='black', width=9)
        pen.ellipse([cx - 12, cy - 12, cx + 12, cy + 12], fill='black')
        temp = self.picture + '.tmp.png'
        image.save(temp)
        os.replace(temp, self.picture)


def main():
    parser = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    parser.add_argument('port', nargs='?', default='/dev/ttyACM_Robot743', help='link for the 743 port')
    parser.add_argument('--port407', default='/dev/ttyACM_Robot407', help="link for the F407 monitor's port, '' for none")
    parser.add_argument('--picture', help='PNG file to draw the J6 pointer into')
    parser.add_argument('--dfu-dir', default=os.environ.get('ROBO_DFU_DIR', '/tmp/robo-dfu'))
    args = parser.parse_args()
    os.makedirs(args.dfu_dir, exist_ok=True)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    boards = [Board('H743', args.port, args.dfu_dir, args.picture)]
    if args.port407:
        boards.append(Board('F407', args.port407, args.dfu_dir))
    for board in boards:
        if os.path.exists(board.marker):
            os.remove(board.marker)
        print('%s on %s' % (board.name, board.link), flush=True)
    try:
        while True:
            ready, _, _ = select.select([b.master for b in boards], [], [], 0.02)
            for board in boards:
                if board.master in ready:
                    try:
                        board.feed(os.read(board.master, 4096))
                    except OSError:
                        pass
                board.tick()
    finally:
        for board in boards:
            if os.path.islink(board.link):
                os.remove(board.link)


if __name__ == '__main__':
    main()
