#!/usr/bin/env python3
"""Stand-in for a battery charger on a serial line.

Plays one charger of a family (BDR, CIU, DUC, GEN2) on stdin/stdout. socat runs it on a
pseudo-terminal linked as COMn, so the program's adapter opens it as its serial port:

    socat PTY,link=COM5,raw,echo=0,wait-slave EXEC:"python3 charger.py BDR 1.2.3"

It answers from its own state: the device information carries the version (and, for CIU and
DUC, the pocket count and manufacture number) it was started with, and a reprogramming session
writes the image it receives into its flash, which --store PATH saves when the session ends. The frames are the ones the
adapters build and parse (BDRAdapter, CIUAdapter, DUCAdapter, GEN2Adapter; ids in
DeviceLib/MessageIds.cs).

Options: --pockets N, --id N (manufacture number), --tier GEN2|GEN2V|GEN2E, --battery N (a
battery sits in pocket N), --silent (never answers), --store PATH, --fail-after N (stops
answering after N image blocks; a GEN2 stops answering image blocks only), --refuse CODE (refuses a reprogramming session with that fault
code), --fail-flash CODE (CIU and DUC: ends a session with that fault in place of REPROG_END).
When the program closes the port, socat ends and so does this stand-in.

--port COMn --announce DEVICEID [--product NAME] plugs it in: it writes the PnP entity it is
(DeviceID, Name "... (COMn)", and for the Cypress list the product name) as COMn.pnp in the
working directory, where the System.Management and cyusbserial stand-ins read it, and removes
the file when it ends.
"""
import argparse
import os
import select
import signal
import struct
import sys

BDR_ACK, BDR_DEVICE_INFO = 0x06, 0xA0
BDR_FLASH_ERASE, BDR_FLASH_WRITE, BDR_FLASH_READ, BDR_RESET = 0xB0, 0xB1, 0xB2, 0xB3
IMPRES_ACK, IMPRES_DEVICE_INFO, IMPRES_DEVICE_WRITE = 0x01, 0x03, 0x07
IMPRES_REPROG_START, IMPRES_REPROG_READY, IMPRES_REPROG_END, IMPRES_DEVICE_FAIL = 0x09, 0x0A, 0x0B, 0x0C
GEN2_ACK, GEN2_DEVICE_INFO, GEN2_PING = 0x01, 0x03, 0xFE
GEN2_DEVICE_READ, GEN2_DEVICE_WRITE, GEN2_REPROG_START, GEN2_REPROG_READY, GEN2_RESET = 0x06, 0x07, 0x09, 0x0A, 0x17
GEN2_ENTRY_MODE = 0xFF
# GEN2E entry mode: command frames SOH, length, command, data, sum, ETX; data frames STX, length
# (0 for 256), data, sum, ETX; answers STX, length, status, ..., sum, ETX.
SOH, STX, ETX, STATUS_ACK, STATUS_NAK = 0x01, 0x02, 0x03, 0x06, 0x15
ENTRY_BAUD_RATE, ENTRY_RESET, ENTRY_SIGNATURE, ENTRY_ERASE, ENTRY_PROGRAM, ENTRY_VERIFY = 0x9A, 0x00, 0xC0, 0x22, 0x40, 0x13
CODE_FLASH_END = 0x1FFF
GEN2_TIERS = {"GEN2": 0, "GEN2V": 1, "GEN2E": 2}
BUILD_DATE, BUILD_TIME = b"Mar 14 2024", b"10:20:30"


class Closed(Exception):
    pass


def read_exact(count):
    data = b""
    while len(data) < count:
        chunk = os.read(0, count - len(data))
        if not chunk:
            raise Closed()
        data += chunk
    return data


def read_upto(count):
    """Up to count bytes, ending early when the line stays quiet for 0.2 s."""
    data = b""
    while len(data) < count and select.select([0], [], [], 0.2)[0]:
        chunk = os.read(0, count - len(data))
        if not chunk:
            raise Closed()
        data += chunk
    return data


def send(frame):
    os.write(1, bytes(frame))


def crc8(data):
    """CRC-8, reflected polynomial 0x8C, initial value 0 (DeviceLib CRCCalculate)."""
    crc = 0
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8C if crc & 1 else crc >> 1
    return crc


def impres_frame(channel, message_id, body):
    """channel, 16-bit little-endian length of the whole frame, id, body, CRC."""
    frame = bytearray([channel, 0, 0, message_id]) + bytes(body)
    length = len(frame) + 1
    frame[1], frame[2] = length & 0xFF, length >> 8
    return frame + bytes([crc8(frame)])


class Flash:
    """The charger's flash, one per channel (0: the charger, n: pocket n): erased bytes read
    0xFF; save writes each channel's written range to the file --store.n."""

    def __init__(self, args):
        self.args = args
        self.memory = {}
        self.blocks = 0

    def write(self, address, data, channel=0):
        self.blocks += 1
        memory = self.memory.setdefault(channel, {})
        for offset, byte in enumerate(data):
            memory[address + offset] = byte

    def read(self, address, size, channel=0):
        memory = self.memory.get(channel, {})
        return bytes(memory.get(a, 0xFF) for a in range(address, address + size))

    def failing(self):
        return self.args.fail_after is not None and self.blocks >= self.args.fail_after

    def save(self):
        for channel, memory in self.memory.items():
            if self.args.store and memory:
                start, end = min(memory), max(memory) + 1
                with open("%s.%d" % (self.args.store, channel), "wb") as store:
                    store.write(self.read(start, end - start, channel))


class Bdr:
    """One type byte per message; the device info frame ends its version with a zero byte. Flash
    commands carry a 4-byte address and 2-byte size, little-endian."""

    def __init__(self, args):
        self.args = args
        self.flash = Flash(args)

    def step(self):
        message = read_exact(1)[0]
        if message == BDR_DEVICE_INFO:
            send(bytes([BDR_DEVICE_INFO]) + self.args.version.encode()[:6] + b"\0" + BUILD_DATE + b" "
                 + BUILD_TIME + b" " + bytes([0, 0]))
        elif message == BDR_FLASH_ERASE:
            read_exact(1)
            self.flash.memory.clear()
        elif message in (BDR_FLASH_WRITE, BDR_FLASH_READ):
            header = read_exact(6)
            address, size = struct.unpack("<IH", header)
            data = read_upto(size) if message == BDR_FLASH_WRITE else b""
            if self.flash.failing():
                return
            if message == BDR_FLASH_WRITE:
                self.flash.write(address, data)
                send(bytes([BDR_FLASH_WRITE]) + header)
            else:
                send(bytes([BDR_FLASH_READ]) + header + self.flash.read(address, size))
        elif message == BDR_RESET:
            self.flash.save()


class Impres:
    """CIU and DUC: channel, length, id, body, CRC. A reprogramming session is a start request
    (answered with ACK and READY, or refused with --refuse CODE), image blocks written to the
    channel's flash (each ACKed), and REPROG_END once the line has been quiet for a second."""

    def __init__(self, args):
        self.args = args
        self.flash = Flash(args)
        self.session = False

    def step(self):
        if self.session and self.flash.blocks and not self.flash.failing() and not select.select([0], [], [], 1.0)[0]:
            self.session = False
            self.flash.save()
            if self.args.fail_flash is not None:
                send(impres_frame(0, IMPRES_DEVICE_FAIL, [self.args.fail_flash]))
            else:
                send(impres_frame(0, IMPRES_REPROG_END, b""))
            return
        header = read_exact(4)
        length = header[1] | header[2] << 8
        body = read_exact(length - 4)
        channel, message = header[0], header[3]
        if message == IMPRES_REPROG_START:
            if self.args.refuse is not None:
                send(impres_frame(0, IMPRES_DEVICE_FAIL, [self.args.refuse]))
                return
            self.flash.memory.clear()
            self.flash.blocks = 0
            self.session = True
            send(impres_frame(0, IMPRES_ACK, [IMPRES_REPROG_START]))
            send(impres_frame(0, IMPRES_REPROG_READY, b""))
        elif message == IMPRES_DEVICE_WRITE and not self.flash.failing():
            address, size = struct.unpack("<IH", body[1:7])
            self.flash.write(address, body[7:7 + size], channel)
            send(impres_frame(channel, IMPRES_ACK, [IMPRES_DEVICE_WRITE]))
        elif message == IMPRES_DEVICE_INFO:
            version = self.args.version.encode()[:6].ljust(6, b" ")
            body = (bytes([0, self.args.pockets]) + version + b" " + BUILD_DATE + b" " + BUILD_TIME
                    + bytes(3) + self.args.id.to_bytes(8, "big"))
            send(impres_frame(channel, IMPRES_DEVICE_INFO, body))


def read_entry_command():
    """The next command frame's command and data (a lone 0x00 is the sync byte)."""
    while True:
        start = read_exact(1)[0]
        if start == SOH:
            length = read_exact(1)[0]
            frame = read_exact(length + 2)
            return frame[0], frame[1:length]


def read_entry_data():
    header = read_exact(2)
    length = header[1] or 256
    return read_exact(length + 2)[:length]


def address(data, offset):
    return data[offset] | data[offset + 1] << 8 | data[offset + 2] << 16


def gen2_frame(pocket, message_id, body):
    """to the program (0), from the pocket, 16-bit little-endian length of the whole frame, id,
    body, CRC."""
    frame = bytearray([0, pocket, 0, 0, message_id]) + bytes(body)
    length = len(frame) + 1
    frame[2], frame[3] = length & 0xFF, length >> 8
    return frame + bytes([crc8(frame)])


def entry_answer(*data):
    frame = [STX, len(data)] + list(data)
    return frame + [-sum(frame[1:]) & 0xFF, ETX]


class Gen2:
    """Each pocket answers a ping with its device information and a device info request with an
    ACK. Reprogramming: a pocket ACKs the start request and reports READY, ACKs each image line
    written to its flash, answers a read with its flash, and ACKs its reset; the reset of pocket
    1, the last one, ends the session. A GEN2E enters its entry mode on message 0xFF: its
    signature gives the code flash end (0x1FFF), it erases 1 KB blocks, programs and verifies
    256-byte frames, and leaves the mode after the verification; --refuse makes it refuse the
    erase."""

    def __init__(self, args):
        self.args = args
        self.flash = Flash(args)

    def step(self):
        header = read_exact(4)
        length = header[2] | header[3] << 8
        rest = read_exact(length - 4)
        pocket, message = header[0], rest[0]
        if not 1 <= pocket <= self.args.pockets or (message == GEN2_DEVICE_WRITE and self.flash.failing()):
            return
        if message == GEN2_ENTRY_MODE:
            send(gen2_frame(pocket, GEN2_ACK, [GEN2_ENTRY_MODE]))
            self.entry_mode()
        elif message == GEN2_REPROG_START:
            if pocket == 1:
                self.flash.memory.clear()
                self.flash.blocks = 0
            send(gen2_frame(pocket, GEN2_ACK, [GEN2_REPROG_START]))
            send(gen2_frame(pocket, GEN2_REPROG_READY, b""))
        elif message == GEN2_DEVICE_WRITE:
            address, size = struct.unpack("<IH", rest[2:8])
            self.flash.write(address, rest[8:8 + size], pocket)
            send(gen2_frame(pocket, GEN2_ACK, [GEN2_DEVICE_WRITE]))
        elif message == GEN2_DEVICE_READ:
            address, size = struct.unpack("<IH", rest[2:8])
            send(gen2_frame(pocket, GEN2_DEVICE_READ, rest[1:8] + self.flash.read(address, size, pocket)))
        elif message == GEN2_RESET:
            send(gen2_frame(pocket, GEN2_ACK, [GEN2_RESET]))
            if pocket == 1:
                self.flash.save()
        elif message == GEN2_PING:
            body = (bytes([0, self.args.pockets]) + self.args.version.encode()[:7].ljust(7, b"\0")
                    + BUILD_DATE + b" " + BUILD_TIME + b" " + bytes([pocket == self.args.battery, 0, 0])
                    + bytes([GEN2_TIERS[self.args.tier]]))
            send(gen2_frame(pocket, GEN2_DEVICE_INFO, body))
        elif message == GEN2_DEVICE_INFO:
            send(gen2_frame(pocket, GEN2_ACK, [GEN2_DEVICE_INFO]))

    def entry_mode(self):
        while True:
            command, data = read_entry_command()
            if command == ENTRY_BAUD_RATE:
                send(entry_answer(STATUS_ACK, 0, 0))
            elif command in (ENTRY_RESET, ENTRY_SIGNATURE):
                send(entry_answer(STATUS_ACK))
                if command == ENTRY_SIGNATURE:
                    signature = [0x10, 0x00, 0x06] + list(b"GEN2E     ") + [CODE_FLASH_END & 0xFF, CODE_FLASH_END >> 8, 0,
                                                                             0xFF, 0x17, 0x0F, 1, 0, 0]
                    send(entry_answer(*signature))
            elif command == ENTRY_ERASE:
                start = address(data, 0)
                if self.args.refuse is not None:
                    send(entry_answer(STATUS_NAK))
                    return
                for a in range(start, start + 1024):
                    self.flash.memory.setdefault(0, {}).pop(a, None)
                send(entry_answer(STATUS_ACK))
            elif command in (ENTRY_PROGRAM, ENTRY_VERIFY):
                start, end = address(data, 0), address(data, 3)
                send(entry_answer(STATUS_ACK))
                same = True
                for chunk in range(start, end + 1, 256):
                    block = read_entry_data()
                    if command == ENTRY_PROGRAM:
                        self.flash.write(chunk, block)
                    else:
                        same = self.flash.read(chunk, 256) == block
                    send(entry_answer(STATUS_ACK, STATUS_ACK if same else STATUS_NAK))
                if command == ENTRY_PROGRAM:
                    send(entry_answer(STATUS_ACK))
                    self.flash.save()
                else:
                    return


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("family", choices=["BDR", "CIU", "DUC", "GEN2"])
    parser.add_argument("version")
    parser.add_argument("--pockets", type=int, default=0)
    parser.add_argument("--id", type=int, default=0)
    parser.add_argument("--tier", choices=sorted(GEN2_TIERS), default="GEN2")
    parser.add_argument("--battery", type=int, default=0)
    parser.add_argument("--silent", action="store_true")
    parser.add_argument("--store")
    parser.add_argument("--fail-after", type=int)
    parser.add_argument("--refuse", type=int)
    parser.add_argument("--fail-flash", type=int)
    parser.add_argument("--port")
    parser.add_argument("--announce")
    parser.add_argument("--product")
    args = parser.parse_args()
    charger = {"BDR": Bdr, "CIU": Impres, "DUC": Impres, "GEN2": Gen2}[args.family](args)
    announcement = args.port + ".pnp" if args.announce else None
    if announcement:
        with open(announcement, "w") as entity:
            entity.write("%s\nCharger stand-in (%s)\n" % (args.announce, args.port))
            if args.product:
                entity.write(args.product + "\n")
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        while True:
            if args.silent:
                read_exact(1)
            else:
                charger.step()
    except Closed:
        sys.stderr.write("charger: port closed\n")
    finally:
        if announcement and os.path.exists(announcement):
            os.remove(announcement)


if __name__ == "__main__":
    main()
