#!/usr/bin/env python3
"""Stand-in for the PRIVEDEX device on its USB serial line: a pseudo-terminal linked at /dev/ttyUSB0.

"###9" answers at once with one line "<desc> [<fw>][<img>][<db>]". "###1", "###2" and "###3" (firmware,
image, course DB) receive one file by YModem as YModemSender sends it, keep it in the store folder, and
from then on report the first line of that file as the part's version. Stopping it (Ctrl-C, SIGTERM)
removes the link: the device is unplugged.
"""
import argparse
import binascii
import os
import select
import signal
import sys
import time
import tty

SOH, STX, EOT, ACK, NAK, C = 0x01, 0x02, 0x04, 0x06, 0x15, 0x43
PARTS = {"1": "fw", "2": "img", "3": "db"}

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument("desc", nargs="?", default="PRIVEDEX 7000i", help="the name the device answers with")
parser.add_argument("--fw", default="1.0.0")
parser.add_argument("--img", default="1.0.0")
parser.add_argument("--db", default="1.0.0")
parser.add_argument("--port", default="/dev/ttyUSB0", help="where the port is linked")
parser.add_argument("--store", default="device-store", help="the folder that keeps the files received")
parser.add_argument("--ack-delay", type=float, default=0, help="seconds before each ACK, as flash writing takes")
args = parser.parse_args()
versions = {"fw": args.fw, "img": args.img, "db": args.db}
pending = bytearray()


def say(text):
    print(text, flush=True)


def read(count, timeout=10.0):
    end = time.monotonic() + timeout
    while len(pending) < count:
        left = end - time.monotonic()
        if left <= 0 or not select.select([master], [], [], left)[0]:
            raise TimeoutError("the sender went quiet")
        pending.extend(os.read(master, 4096))
    data = bytes(pending[:count])
    del pending[:count]
    return data


def send(byte, delay=0.0):
    time.sleep(delay)
    os.write(master, bytes([byte]))


def packet(head):
    size = 128 if head == SOH else 1024
    body = read(2 + size + 2)
    number, inverse, data = body[0], body[1], body[2:2 + size]
    crc = body[-2] << 8 | body[-1]
    return number, data, number ^ inverse == 0xFF and binascii.crc_hqx(data, 0) == crc


def receive(part):
    send(C)
    head = read(1)[0]
    number, header, good = packet(head)
    if head != SOH or number != 0 or not good:
        raise ValueError("bad header block")
    name, length = header.split(b"\0")[:2]
    name, length = os.path.basename(name.decode()), int(length.decode())
    send(ACK, args.ack_delay)
    send(C)
    data, expected = bytearray(), 1
    while True:
        head = read(1)[0]
        if head == EOT:
            break
        if head not in (SOH, STX):
            continue
        number, block, good = packet(head)
        if good and number == expected & 0xFF:
            data += block
            expected += 1
            send(ACK, args.ack_delay)
        else:
            send(NAK)
    send(NAK)
    if read(1)[0] != EOT:
        raise ValueError("no second EOT")
    send(ACK, args.ack_delay)
    send(C)
    if read(1)[0] != SOH or packet(SOH)[0] != 0:
        raise ValueError("no closing block")
    send(ACK, args.ack_delay)
    os.makedirs(args.store, exist_ok=True)
    with open(os.path.join(args.store, name), "wb") as f:
        f.write(data[:length])
    versions[part] = data[:length].split(b"\n")[0].decode().strip()
    say(f"received {part} {name} ({length} bytes), version {versions[part]}")


def stop(*_):
    sys.exit(0)


master, slave = os.openpty()
tty.setraw(slave)
if os.path.islink(args.port) and not os.path.exists(args.port):
    os.unlink(args.port)  # left by a stand-in that was killed
os.symlink(os.ttyname(slave), args.port)
signal.signal(signal.SIGTERM, stop)
try:
    say(f"plugged in at {args.port}")
    while True:
        select.select([master], [], [])
        pending.extend(os.read(master, 4096))
        start = pending.find(b"###")
        if start < 0 or len(pending) < start + 4:
            continue
        command = chr(pending[start + 3])
        del pending[:start + 4]
        if command == "9":
            os.write(master, f"{args.desc} [{versions['fw']}][{versions['img']}][{versions['db']}]\r\n".encode())
        elif command in PARTS:
            say(f"receiving {PARTS[command]}")
            try:
                receive(PARTS[command])
            except (TimeoutError, ValueError) as e:
                say(f"transfer of {PARTS[command]} ended: {e}")
            pending.clear()
except KeyboardInterrupt:
    pass
finally:
    os.unlink(args.port)
    say("unplugged")
