#!/usr/bin/env python3
# Stand-in for the ДИП-2 hardware (the sensors and their BSR2 bootloader), NOT the real device.
# It simulates an RS-485 line of ДИП-2 sensors on a pseudo-terminal linked under a COM-like name,
# answering the frames of the line protocol. Python 3, standard library only.
#
#   python3 stubs/dip2_line.py [--link /dev/ttyUSB0] [--addr 1 3]
#
# stdout: "ready <link>", then "rx <hex>" / "tx <hex>" per frame and "mode <addr> app|boot".
# stdin:  "reset N" restarts sensor N into its bootloader for 3 s.
import argparse
import os
import random
import select
import signal
import sys
import time
import tty

FRAME_LEN = {0xC8: 5, 0xC7: 6, 0xC6: 19, 0xCA: 5,
             0xB0: 5, 0xB1: 3 + 3 + 128 + 2, 0xB2: 8, 0xB3: 5, 0xB4: 5}
BOOT_CMDS = (0xB0, 0xB1, 0xB2, 0xB3, 0xB4)
PAGE, APP_END, BSR_VER, MCU_ID = 128, 0x7000, 2, 1
ACK, NACK_CRC, NACK_TIMEOUT, NACK_ADDR = (bytes((0xFF, c, 0xFD)) for c in (0xD1, 0xD0, 0xD2, 0xD3))
STALE_S = 0.15        # an incomplete frame is dropped this long after its last byte
BOOT_WINDOW_S = 3.0   # bootloader time after a reset
THR1, THR2 = 2, 8     # Threshold and Threshold2 in the settings list below
# Settings as written by C6 (status bytes 1 and 12..24): Address2, Sensitivity, Threshold,
# SetStartTune, DelOn, DelOff, FlagWork, Sensitivity2, Threshold2, SetStartTune2, DelOn2, DelOff2,
# FlagFilt2, FlagFilt3.
DEFAULT_SETTINGS = (0, 1, 20, 0, 0, 0, 0, 1, 20, 0, 0, 0, 0, 0)


def log(*parts):
    print(*parts, flush=True)


def hexs(data):
    return " ".join(f"{b:02X}" for b in data)


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def with_crc(body):
    crc = crc16(body)
    return bytes(body) + bytes((crc & 0xFF, crc >> 8))


def crc_ok(frame):
    return crc16(frame[:-2]) == frame[-2] | (frame[-1] << 8)


def u16(value):
    return [(value >> 8) & 0xFF, value & 0xFF]


class Sensor:
    def __init__(self, addr, now):
        self.addr = addr
        self.settings = bytearray(DEFAULT_SETTINGS)
        self.settings[0] = addr
        self.base = [5000 + 10 * addr, 6000 + 10 * addr]
        self.live = list(self.base)
        self.middle = [b - 12 for b in self.base]
        self.car_loop, self.car_end = None, 0.0
        self.next_car = now + random.uniform(30, 40)
        self.flash = bytearray(b"\xFF" * APP_END)
        self.mode, self.boot_until = "app", None

    def set_mode(self, mode, boot_until=None):
        self.mode, self.boot_until = mode, boot_until
        log("mode", self.addr, mode)

    def update(self, now):
        if self.boot_until is not None and now >= self.boot_until:
            self.set_mode("app")
        if self.car_loop is not None and now >= self.car_end:
            self.car_loop = None
        if now >= self.next_car:
            self.car_loop = random.randrange(2)
            self.car_end = now + random.uniform(2, 4)
            self.next_car = now + random.uniform(20, 40)
        for i in range(2):
            car = 80 if self.car_loop == i else 0
            self.live[i] = (self.base[i] + car + random.randint(-2, 2)) & 0xFFFF

    def handle(self, frame):
        cmd = frame[2]
        if self.mode == "app":
            return self.app_command(cmd, frame)
        if cmd in BOOT_CMDS:
            self.boot_until = None   # a valid bootloader frame keeps it in the bootloader
            return self.boot_command(cmd, frame)
        return None

    def app_command(self, cmd, frame):
        head = [0xFF, self.addr, cmd]
        if cmd == 0xC8:
            st, busy = self.settings, []
            for i, thr in enumerate((st[THR1], st[THR2])):
                busy.append(int(abs(self.live[i] - self.middle[i]) >= thr))
            data = ([self.addr, st[0]] + busy + u16(self.live[0]) + u16(self.middle[0])
                    + u16(self.live[1]) + u16(self.middle[1]) + list(st[1:]))
            return with_crc(head + data)
        if cmd == 0xC7:
            for i in range(2):
                if frame[3] & (1 << i):
                    self.middle[i] = self.live[i]
            return with_crc(head)
        if cmd == 0xC6:
            self.settings[:] = frame[3:17]
            return with_crc(head)
        if cmd == 0xCA:
            self.set_mode("boot")
        return None

    def boot_command(self, cmd, frame):
        head = [0xFF, self.addr, cmd]
        if cmd == 0xB0:
            return with_crc(head + list(b"BSR2") + [BSR_VER, PAGE, MCU_ID])
        if cmd == 0xB4:
            self.flash[:] = b"\xFF" * APP_END
            return ACK
        if cmd in (0xB1, 0xB2):
            addr = (frame[3] << 16) | (frame[4] << 8) | frame[5]
            if addr % PAGE or addr >= APP_END:
                return NACK_ADDR
            if cmd == 0xB1:
                self.flash[addr:addr + PAGE] = frame[6:6 + PAGE]
                return ACK
            return with_crc(head + list(self.flash[addr:addr + PAGE]))
        if cmd == 0xB3:
            self.set_mode("app")
        return None


class Line:
    def __init__(self, master, addrs):
        now = time.monotonic()
        self.master = master
        self.sensors = {a: Sensor(a, now) for a in addrs}
        self.buf = bytearray()
        self.last_rx = now

    def send(self, data):
        log("tx", hexs(data))
        try:
            os.write(self.master, data)
        except BlockingIOError:
            pass

    def receive(self, data, now):
        self.buf += data
        self.last_rx = now

    def boot_sensor(self, addr):
        s = self.sensors.get(addr)
        return s if s is not None and s.mode == "boot" else None

    def scan(self, now):
        buf = self.buf
        while buf:
            start = buf.find(0xFF)
            if start < 0:
                buf.clear()
                break
            del buf[:start]
            if len(buf) < 3:
                break
            n = FRAME_LEN.get(buf[2])
            if n is None:            # unknown command, or a lone 0xFF autobaud sync byte
                del buf[0]
                continue
            if len(buf) < n:
                break
            frame = bytes(buf[:n])
            if crc_ok(frame):
                del buf[:n]
                log("rx", hexs(frame))
                sensor = self.sensors.get(frame[1])
                reply = sensor.handle(frame) if sensor else None
                if reply:
                    self.send(reply)
            elif frame[2] == 0xB1 and self.boot_sensor(frame[1]):
                del buf[:n]
                log("rx", hexs(frame))
                self.send(NACK_CRC)
            else:
                del buf[0]
        if buf and now - self.last_rx >= STALE_S:
            if len(buf) >= 3 and buf[2] == 0xB1 and self.boot_sensor(buf[1]):
                log("rx", hexs(buf))
                self.send(NACK_TIMEOUT)
            buf.clear()

    def reset(self, addr, now):
        sensor = self.sensors.get(addr)
        if sensor:
            sensor.set_mode("boot", now + BOOT_WINDOW_S)


def stop(signum, _frame):
    raise SystemExit(128 + signum)


def main():
    ap = argparse.ArgumentParser(description="Stand-in for a line of ДИП-2 sensors on a pty.")
    ap.add_argument("--link", default="/dev/ttyUSB0")
    ap.add_argument("--addr", type=int, nargs="+", default=[1, 3])
    args = ap.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)
    os.set_blocking(master, False)
    if os.path.lexists(args.link):
        if not os.path.islink(args.link):
            sys.exit(f"{args.link} exists and is not a symlink")
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    try:
        line = Line(master, args.addr)
        log("ready", args.link)
        stdin, pending = sys.stdin.fileno(), b""
        while True:
            watch = [master] + ([stdin] if stdin is not None else [])
            readable = select.select(watch, [], [], 0.02)[0]
            now = time.monotonic()
            if master in readable:
                line.receive(os.read(master, 4096), now)
            if stdin is not None and stdin in readable:
                chunk = os.read(stdin, 4096)
                if not chunk:
                    stdin = None
                pending += chunk or b"\n"
                *lines, pending = pending.split(b"\n")
                for text in lines:
                    words = text.decode(errors="replace").split()
                    if len(words) == 2 and words[0] == "reset" and words[1].isdigit():
                        line.reset(int(words[1]), now)
            for sensor in line.sensors.values():
                sensor.update(now)
            line.scan(now)
    finally:
        if os.path.islink(args.link):
            os.remove(args.link)
        os.close(slave)
        os.close(master)


if __name__ == "__main__":
    main()
