#!/usr/bin/env python3
"""Stand-in for the FD2 device, which is hardware and is not here.

A plain replacement so that the FD2 Test Utility's jobs run end to end: it keeps pump, price,
sale, totals, grade map, tank and price sign state and computes every answer from the request.

TCP on 127.0.0.1 (--port, default 9200; 0 picks a free port), by the first byte of a request:
  STX     PCC frame STX payload ETX LRC, answered ACK STX reply ETX LRC, or NAK
  0x00    IFSF frame (length, type, MD5 over message + passphrase, message), answered with a
          type-0 frame holding an XML response
  letter  FD CF text block (a verb line, then Key=Value lines), answered with CF text lines
--serial LINK adds a pseudo-terminal linked at LINK: PCC frames with LRC, as over TCP, until the
OmegaJr DiagPort negotiation text; then OJR:PCC, frames without LRC (answered STX reply ETX),
and ESC opens a small DiagPort menu.
"""
import argparse
import hashlib
import os
import re
import select
import socketserver
import struct
import threading
import time
import tty
from xml.etree import ElementTree
from xml.sax.saxutils import quoteattr

STX, ETX, ACK, NAK, ESC = 0x02, 0x03, 0x06, 0x15, 0x1B
NEGOTIATION = b"OJR:FD2TU:DIAG:1"
MAX_PUMPS = 8
SIGN_CHANNELS_ONLINE = (1, 2)
SALE_VOLUME = 10000  # every sale dispenses 10.000 volume units
STATE_NAMES = {"0": "IDLE", "1": "AUTHORIZED", "2": "STOPPED", "3": "RESERVED"}


def lrc(data):
    value = 0
    for byte in data:
        value ^= byte
    return value


class Device:
    def __init__(self, security_code):
        self.lock = threading.Lock()
        self.security_code = security_code
        self.pump_count = MAX_PUMPS
        self.prices = {}  # (pump, hose) -> (credit, cash) as six-digit strings
        self.state = {}  # pump -> "0" idle, "1" authorized, "2" stopped, "3" reserved
        self.authorized_hose = {}
        self.sale = {}  # pump -> dict(hose, volume, ppu, amount, paid)
        self.totals = {}  # (pump, hose) -> [volume, amount]
        self.grade_map = {}
        self.tanks = "T1G1C020000;T2G2C015000"
        self.signs = {}  # channel -> dict(delivery, dim, intensity)

    def pcc(self, payload):
        """The reply text for a PCC payload, or None for NAK."""
        with self.lock:
            return self._pcc(payload)

    def _pump(self, text):
        return int(text) if text.isdigit() and 1 <= int(text) <= self.pump_count else None

    def _pcc(self, p):
        if p in ("F1", "F1X", "FE", "FEX"):
            return self._status(p)
        if p == "K":
            return "FD2 02.01.07;PCC 1.04;DIAGPORT 030.001.033"
        if p == "*L":
            return "NOT LICENSED"
        if p == "*F":
            return "PRICES.DAT;GRADEMAP.DAT;TANKS.CFG;SIGNS.CFG"
        if p == "*D":
            return ";".join(f"PRICESIGN{ch:02}={'OK' if ch in SIGN_CHANNELS_ONLINE else 'DOWN'}" for ch in range(1, 5))
        if p == "*T":
            return self.tanks
        if p.startswith("*W"):
            if not re.fullmatch(r"T\dG\dC\d{6}(;T\dG\dC\d{6})*", p[2:]):
                return None
            self.tanks = p[2:]
            return "OK"
        if p.startswith(("*H", "*I", "*J")):
            return self._sign(p)
        if p.startswith("*R") and len(p) == 4 and self._pump(p[2:4]):
            return f"READER {p[2:4]} IDLE"
        pump = self._pump(p[1:3])
        if pump is None:
            return None
        state = self.state.get(pump, "0")
        kind, rest = p[0], p[3:]
        if kind == "J":
            return self._price(pump, rest)
        if kind == "A" and re.fullmatch(r"[1-6][0-49]\d{12}", rest):
            self.state[pump], self.authorized_hose[pump] = "1", int(rest[0])
            return "OK"
        if kind == "N" and rest == "":
            if state in "12":
                self._complete_sale(pump)
            self.state[pump] = "0"
            return "OK"
        transitions = {("C", "1"): "2", ("D", "2"): "1", ("R", "0"): "3", ("U", "3"): "0"}
        if rest == "" and (kind, state) in transitions:
            self.state[pump] = transitions[(kind, state)]
            return "OK"
        if kind == "B" and rest in ("R", "C"):
            sale = self.sale.get(pump)
            if rest == "R":
                if sale is None:
                    return "NO SALE"
                return f"{sale['hose']}{sale['volume']:06}{sale['ppu']:06}{sale['amount']:08}{int(sale['paid'])}"
            if sale is None or sale["paid"]:
                return None
            sale["paid"] = True
            return "OK"
        if kind == "I" and re.fullmatch(r"[1-6]", rest):
            volume, amount = self.totals.get((pump, int(rest)), [0, 0])
            return f"{volume:010}{amount:010}"
        if kind == "M" and re.fullmatch(r"[1-9]{6}", rest):
            self.grade_map[pump] = rest
            return "OK"
        return None

    def _status(self, p):
        pumps = range(1, self.pump_count + 1)
        if p == "F1":
            return "".join(self.state.get(n, "0") for n in pumps)
        if p == "F1X":
            return ";".join(f"{n:02}{self.state.get(n, '0')}{self.authorized_hose.get(n, 0)}" for n in pumps)
        unpaid = {n: self.sale.get(n) is not None and not self.sale[n]["paid"] for n in pumps}
        if p == "FE":
            return "".join("1" if unpaid[n] else "0" for n in pumps)
        return ";".join(f"{n:02}{int(unpaid[n])}{self.sale[n]['amount'] if unpaid[n] else 0:08}" for n in pumps)

    def _price(self, pump, rest):
        if not re.fullmatch(r"[1-6].*", rest):
            return None
        hose, body = int(rest[0]), rest[1:]
        if body == "R":
            return "".join(self.prices.get((pump, hose), ("000000", "000000")))
        if re.fullmatch(r"W\d{12}", body):
            self.prices[(pump, hose)] = (body[1:7], body[7:13])
            return "OK"
        if body == "D000000000000":
            self.prices.pop((pump, hose), None)
            return "OK"
        return None

    def _complete_sale(self, pump):
        hose = self.authorized_hose.pop(pump, 1)
        ppu = int(self.prices.get((pump, hose), ("000000",))[0])
        # Price has three decimals, volume three and amount two: amount = ppu * volume / 10^4.
        amount = ppu * SALE_VOLUME // 10000
        self.sale[pump] = dict(hose=hose, volume=SALE_VOLUME, ppu=ppu, amount=amount, paid=False)
        total = self.totals.setdefault((pump, hose), [0, 0])
        total[0] += SALE_VOLUME
        total[1] += amount

    def _sign(self, p):
        if not p[2:4].isdigit() or p[2:4] == "00":
            return None
        channel = int(p[2:4])
        sign = self.signs.setdefault(channel, dict(delivery="0", dim="M", intensity="050"))
        online = channel in SIGN_CHANNELS_ONLINE
        if p[1] == "H" and re.fullmatch(r"[1-8][0-5]\d{8}", p[4:]):
            sign["delivery"] = "1" if online else "3"
            return "OK"
        if p[1] == "I" and re.fullmatch(r"[MA]\d{3}", p[4:]) and int(p[5:]) <= 100:
            sign["dim"], sign["intensity"] = p[4], p[5:]
            return "OK"
        if p[1] == "J" and len(p) == 4:
            return f"{channel:02}{'1' if online else '2'}{sign['delivery']}{sign['dim']}{sign['intensity']}"
        return None

    def cf(self, text):
        """Answers an FD CF block by running the PCC command it stands for."""
        lines = [line for line in text.replace("\r", "").split("\n") if line]
        verb = lines[0].strip().upper() if lines else ""
        keys = dict(line.split("=", 1) for line in lines[1:] if "=" in line)
        fp = keys.get("FuelingPosition", "01")
        if verb == "PRICE":
            payload = f"J{fp}{keys.get('Hose', '1')}W{int(keys.get('Tier1', 0)):06}{int(keys.get('Tier2', 0)):06}"
        elif verb == "AUTHORIZE":
            limit = int(keys.get("Limit", "999999"))
            payload = f"A{fp}{keys.get('Hose', '1')}{'1' if keys.get('MOP') in ('F', '1') else '2'}{limit:06}000000"
        elif verb in ("DEAUTHORIZE", "STOP", "RESUME", "SALEINFO"):
            payload = {"DEAUTHORIZE": "N", "STOP": "C", "RESUME": "D", "SALEINFO": "B"}[verb] + fp
            payload += "R" if verb == "SALEINFO" else ""
        else:
            return "Error=SYSTEM_INVALID_FUNC\r\nCode=1\r\nMessage=Unknown command\r\n"
        reply = self.pcc(payload)
        if reply is None:
            return f"Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage={verb} refused\r\n"
        return f"Result=OK\r\nCommand={verb}\r\nFuelingPosition={fp}\r\nData={reply}\r\n"

    def ifsf(self, message, checksum, passphrase):
        """The XML response to an IFSF message; checksum is None for an unsigned (type 0) frame."""
        try:
            root = ElementTree.fromstring(message)
            request, result = root.get("RequestType") or root.tag, "Success"
        except ElementTree.ParseError:
            request, result = "Unknown", "ParseError"
        if checksum is not None and checksum != hashlib.md5((message + passphrase).encode("latin-1")).digest():
            result = "AuthenticationError"
        return f"<ServiceResponse RequestType={quoteattr(request)} OverallResult={quoteattr(result)}/>"


def pcc_answer(device, frame, check):
    """Answers STX payload ETX; check is the LRC byte sent with it, or None (OmegaJr sends none)."""
    if check is not None and check != lrc(frame[1:]):
        return bytes([NAK])
    reply = device.pcc(frame[1:-1].decode("latin-1"))
    if reply is None:
        return bytes([NAK])
    body = reply.encode("latin-1") + bytes([ETX])
    return bytes([ACK, STX]) + body + bytes([lrc(body)]) if check is not None else bytes([STX]) + body


def ifsf_frame(message):
    body = message.encode("latin-1")
    # The program reads replies as UTF-8 text, so every header byte is kept below 0x80.
    while any(b >= 0x80 for b in struct.pack(">I", len(body))):
        body += b" "
    return struct.pack(">IH", len(body), 0) + body


class TcpHandler(socketserver.BaseRequestHandler):
    def recv_exact(self, count):
        data = b""
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                raise ConnectionError("peer closed")
            data += chunk
        return data

    def handle(self):
        device = self.server.device
        try:
            while True:
                first = self.request.recv(1)
                if not first:
                    return
                if first[0] == STX:
                    frame = first
                    while frame[-1] != ETX:
                        frame += self.recv_exact(1)
                    self.request.sendall(pcc_answer(device, frame, self.recv_exact(1)[0]))
                elif first[0] == 0x00:
                    length, kind = struct.unpack(">IH", first + self.recv_exact(5))
                    checksum = self.recv_exact(16) if kind == 1 else None
                    message = self.recv_exact(length).decode("latin-1")
                    self.request.sendall(ifsf_frame(device.ifsf(message, checksum, self.server.passphrase)))
                else:
                    text = first
                    self.request.settimeout(0.1)
                    try:
                        while chunk := self.request.recv(4096):
                            text += chunk
                    except TimeoutError:
                        pass
                    self.request.settimeout(None)
                    self.request.sendall(device.cf(text.decode("latin-1")).encode("latin-1"))
        except (ConnectionError, OSError):
            return


class DiagPort:
    """The pseudo-terminal: plain PCC with LRC, or after negotiation OmegaJr's DiagPort."""

    def __init__(self, device, link):
        self.device = device
        self.master, slave = os.openpty()
        tty.setraw(slave)
        name = os.ttyname(slave)
        os.close(slave)
        # Only an earlier link is replaced; a real device at LINK makes symlink() fail.
        if os.path.islink(link):
            os.unlink(link)
        os.symlink(name, link)
        self.reset()

    def reset(self):
        self.mode, self.screen, self.entry, self.buffer = "pcc", "menu", "", b""

    def serve(self):
        poller = select.poll()
        poller.register(self.master, select.POLLIN)
        while True:
            events = poller.poll(1000)
            if not events:
                continue
            if not events[0][1] & select.POLLIN:
                # Nothing has the port open: the next user starts again in plain PCC mode.
                self.reset()
                time.sleep(0.1)
                continue
            try:
                self.buffer += os.read(self.master, 4096)
            except OSError:
                self.reset()
                time.sleep(0.1)
                continue
            answer = self.process()
            if answer:
                os.write(self.master, answer)

    def process(self):
        answer = b""
        while self.buffer:
            if self.buffer.startswith(b"OJR:"):
                if b"\r" not in self.buffer:
                    break
                line, self.buffer = self.buffer.split(b"\r", 1)
                if line == NEGOTIATION:
                    self.mode = "ojr"
                    answer += b"OJR:PCC\r\n"
                else:
                    answer += b"OJR:ERROR\r\n"
            elif self.mode == "diag":
                key, self.buffer = chr(self.buffer[0]), self.buffer[1:]
                answer = self.diag_key(key) or answer
            elif self.buffer[0] == STX:
                end = self.buffer.find(bytes([ETX]))
                with_lrc = self.mode == "pcc"
                if end < 0 or len(self.buffer) < end + 1 + with_lrc:
                    break
                check = self.buffer[end + 1] if with_lrc else None
                frame, self.buffer = self.buffer[: end + 1], self.buffer[end + 1 + with_lrc :]
                answer += pcc_answer(self.device, frame, check)
            elif self.buffer[0] == ESC and self.mode == "ojr":
                self.buffer = self.buffer[1:]
                self.mode = "diag"
                answer += self.show("menu")
            else:
                self.buffer = self.buffer[1:]
        return answer

    def show(self, screen):
        self.screen, self.entry = screen, ""
        with self.device.lock:
            count = self.device.pump_count
            states = [STATE_NAMES[self.device.state.get(n, "0")] for n in range(1, count + 1)]
        text = {
            "menu": "OmegaJr DiagPort\r\n[1] Pump Status\r\n[2] Pump Count\r\n[3] Read Memory\r\n"
            "[4] Service Access\r\nSelect option or press ESC\r\n",
            "status": "Pump Status\r\n" + "".join(f"Pump {n:02}: {s}\r\n" for n, s in enumerate(states, 1))
            + "Press any key to continue\r\n",
            "count": f"Pump Count\r\nProgram a Number (1 to {MAX_PUMPS}) = {count}\r\n",
            "memory": "Read Memory\r\nEnter Memory Address (hex), then Enter:\r\n",
            "security": "Service Access\r\nEnter Security Code, then Enter:\r\n",
        }.get(screen, screen)
        return ("\x1b[2J\x1b[H" + text).encode("latin-1")

    def diag_key(self, key):
        """Feeds one key to the menu; returns the next screen, or None while an entry goes on."""
        if key == "\x1b":
            return self.show("menu")
        if self.screen == "menu":
            target = {"1": "status", "2": "count", "3": "memory", "4": "security"}.get(key, "menu")
            return self.show(target)
        if self.screen in ("count", "memory", "security") and key != "\r":
            if self.screen == "count" and key == "a":
                return self.show("menu")
            self.entry += key
            return None
        if self.screen == "count":
            if self.entry.isdigit() and 1 <= int(self.entry) <= MAX_PUMPS:
                with self.device.lock:
                    self.device.pump_count = int(self.entry)
            return self.show("menu")
        if self.screen == "memory":
            if not re.fullmatch(r"[0-9A-Fa-f]{1,8}", self.entry):
                return self.show("Invalid address\r\nPress any key to continue\r\n")
            address = int(self.entry, 16)
            data = " ".join(f"{(address + i) * 7 & 0xFF:02X}" for i in range(8))
            return self.show(f"Memory {address:08X}: {data}\r\nPress any key to continue\r\n")
        if self.screen == "security":
            granted = self.entry == self.device.security_code
            return self.show(("Service access granted" if granted else "Wrong security code")
                             + "\r\nPress any key to continue\r\n")
        return self.show("menu")


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the FD2 device")
    parser.add_argument("--port", type=int, default=9200)
    parser.add_argument("--serial", metavar="LINK", help="link a pseudo-terminal at LINK")
    parser.add_argument("--passphrase", default="", help="IFSF MD5 passphrase")
    parser.add_argument("--security-code", default="1234", help="DiagPort service access code")
    args = parser.parse_args()

    device = Device(args.security_code)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", args.port), TcpHandler)
    server.daemon_threads = True
    server.device, server.passphrase = device, args.passphrase
    if args.serial:
        port = DiagPort(device, args.serial)
        threading.Thread(target=port.serve, daemon=True).start()
        print(f"serial {args.serial}", flush=True)
    print(f"listening 127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
