#!/usr/bin/env python3
# Stand-in for a GSM modem with a SIM card: answers AT commands on a pseudo-terminal, incoming SMS via a 127.0.0.1 HTTP port.
"""GSM-модем на дальнем конце пары псевдотерминалов socat; входящее SMS — POST /sms (sender, text)."""
import argparse
import json
import os
import threading
import urllib.parse
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

GSM7 = ("@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\x1bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?"
        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà")
GSM7_EXT = {0x0A: "\f", 0x14: "^", 0x28: "{", 0x29: "}", 0x2F: "\\",
            0x3C: "[", 0x3D: "~", 0x3E: "]", 0x40: "|", 0x65: "€"}
GSM7_EXT_REV = {c: code for code, c in GSM7_EXT.items()}
SLOTS = 30


def to_septets(text):
    """Текст -> септеты GSM 7-bit; None, если символ вне алфавита."""
    out = []
    for ch in text:
        if ch in GSM7_EXT_REV:
            out += [0x1B, GSM7_EXT_REV[ch]]
        elif ch in GSM7 and ch != "\x1b":
            out.append(GSM7.index(ch))
        else:
            return None
    return out


def pack(septets):
    bits = sum(s << (7 * i) for i, s in enumerate(septets))
    return bits.to_bytes((len(septets) * 7 + 7) // 8, "little")


def unpack(data, count):
    bits = int.from_bytes(data, "little")
    return [(bits >> (7 * i)) & 0x7F for i in range(count)]


def bcd_number(digits):
    digits += "F" * (len(digits) % 2)
    return bytes(int(digits[i + 1] + digits[i], 16) for i in range(0, len(digits), 2))


def read_number(data, count):
    return "".join(f"{b:02X}"[::-1] for b in data)[:count]


def encode_address(address):
    if address.startswith("+") and address[1:].isdigit():
        return bytes([len(address) - 1, 0x91]) + bcd_number(address[1:])
    if address.isdigit():
        return bytes([len(address), 0x81]) + bcd_number(address)
    septets = to_septets(address)
    return bytes([(len(septets) * 7 + 3) // 4, 0xD0]) + pack(septets)


def encode_deliver(smsc, sender, text, when):
    """SMS-DELIVER с частью SMSC: GSM 7-bit, если текст укладывается в алфавит, иначе UCS2."""
    septets = to_septets(text)
    if septets is not None and len(septets) <= 160:
        dcs, udl, ud = 0x00, len(septets), pack(septets)
    elif len(text) <= 70:
        dcs, ud = 0x08, text.encode("utf-16-be")
        udl = len(ud)
    else:
        raise ValueError("текст длиннее одного SMS")
    smsc_part = bytes([0x91]) + bcd_number(smsc.lstrip("+"))
    quarters = int(when.utcoffset().total_seconds() // 900)
    tz = bcd_number(f"{abs(quarters):02d}")[0] | (0x08 if quarters < 0 else 0)
    scts = bcd_number(when.strftime("%y%m%d%H%M%S")) + bytes([tz])
    tpdu = bytes([0x04]) + encode_address(sender) + bytes([0x00, dcs]) + scts + bytes([udl]) + ud
    return (bytes([len(smsc_part)]) + smsc_part + tpdu).hex().upper(), len(tpdu)


def decode_submit(pdu_hex):
    """SMS-SUBMIT (GSM 7-bit) -> (номер назначения, текст)."""
    data = bytes.fromhex(pdu_hex)
    pos = 1 + data[0]
    first = data[pos]
    digits, toa = data[pos + 2], data[pos + 3]
    pos += 4
    dest = ("+" if toa & 0x70 == 0x10 else "") + read_number(data[pos:pos + (digits + 1) // 2], digits)
    pos += (digits + 1) // 2 + 2  # PID, DCS
    pos += {0x10: 1, 0x08: 7, 0x18: 7}.get(first & 0x18, 0)  # срок жизни
    udl = data[pos]
    septets = unpack(data[pos + 1:], udl)
    text, i = "", 0
    while i < len(septets):
        if septets[i] == 0x1B and i + 1 < len(septets):
            i += 1
            text += GSM7_EXT.get(septets[i], " ")
        else:
            text += GSM7[septets[i]]
        i += 1
    return dest, text


class Modem:
    def __init__(self, args):
        self.args = args
        self.fd = os.open(args.device, os.O_RDWR | os.O_NOCTTY)
        self.lock = threading.Lock()
        self.echo = True
        self.notify = False
        self.phonebook = "SM"
        self.slots = {}  # ячейка -> {"pdu", "length", "stat", "sender", "text"}
        self.message_ref = 0

    def write(self, text):
        with self.lock:
            os.write(self.fd, text.encode("latin-1"))

    def reply(self, *lines, final="OK"):
        self.write("".join(f"\r\n{line}\r\n" for line in lines) + f"\r\n{final}\r\n")

    def store_sms(self, sender, text):
        """Положить входящее SMS в свободную ячейку и объявить +CMTI."""
        pdu, length = encode_deliver(self.args.smsc, sender, text, datetime.now().astimezone())
        with self.lock:
            free = [i for i in range(1, SLOTS + 1) if i not in self.slots]
            if not free:
                raise ValueError("память SMS заполнена")
            index = free[0]
            self.slots[index] = {"pdu": pdu, "length": length, "stat": 0, "sender": sender, "text": text}
        if self.notify:
            self.write(f'\r\n+CMTI: "SM",{index}\r\n')
        return index

    def later(self, seconds, action):
        threading.Timer(seconds, action).start()

    def handle(self, line):
        cmd = line.strip()
        print(cmd, flush=True)
        if self.echo:
            self.write(cmd + "\r")
        up = cmd.upper()
        a = self.args
        if up in ("AT", "AT+COPS=3,0"):
            self.reply()
        elif up in ("ATE0", "ATE1"):
            self.echo = up == "ATE1"
            self.reply()
        elif up == "AT+CGSN":
            self.reply(a.imei)
        elif up == "AT+CIMI":
            self.reply(a.imsi)
        elif up == "AT+CCID":
            self.reply(f"+CCID: {a.iccid}")
        elif up == "AT+CNUM":
            self.reply(*([f'+CNUM: "","{a.number}",145'] if a.cnum else []))
        elif up == "AT+COPS?":
            self.reply(f'+COPS: 0,0,"{a.operator}",7')
        elif up == "AT+CSQ":
            self.reply(f"+CSQ: {a.rssi},99")
        elif up.startswith("AT+CMGF="):
            self.reply(final="OK" if up == "AT+CMGF=0" else "+CMS ERROR: 303")
        elif up.startswith("AT+CNMI="):
            params = up[8:].split(",")
            self.notify = len(params) > 1 and params[1] == "1"
            self.reply()
        elif up.startswith("AT+CPBS="):
            self.phonebook = cmd[8:].strip('"').upper()
            self.reply()
        elif up.startswith("AT+CPBR="):
            first = int(up[8:].split(",")[0])
            if self.phonebook == "ON" and a.phonebook and first == 1:
                self.reply(f'+CPBR: 1,"{a.number}",145,"Mi numero"')
            else:
                self.reply(final="+CME ERROR: 22")
        elif up.startswith("AT+CUSD=1,"):
            self.reply()
            if a.ussd:
                self.later(1, lambda: self.write(f'\r\n+CUSD: 0,"Tu numero es {a.number.lstrip("+")}",15\r\n'))
        elif up.startswith("AT+CMGS="):
            return int(up[8:])  # ждём PDU после приглашения
        elif up.startswith("AT+CMGR="):
            slot = self.slots.get(int(up[8:]))
            if slot is None:
                self.reply(final="+CMS ERROR: 321")
            else:
                self.reply(f"+CMGR: {slot['stat']},,{slot['length']}", slot["pdu"])
                slot["stat"] = 1
        elif up.startswith("AT+CMGD="):
            with self.lock:
                self.slots.pop(int(up[8:].split(",")[0]), None)
            self.reply()
        else:
            self.reply(final="ERROR")
        return None

    def submit(self, pdu_hex):
        """Исходящее SMS: запрос номера (текст NUMERO) получает ответное SMS от того же номера."""
        try:
            dest, text = decode_submit(pdu_hex.strip())
        except (ValueError, IndexError):
            self.reply(final="+CMS ERROR: 304")
            return
        self.message_ref = (self.message_ref + 1) % 256
        self.reply(f"+CMGS: {self.message_ref}")
        if "NUMERO" in text.upper():
            self.later(2, lambda: self.store_sms(dest, f"Tu numero es {self.args.number.lstrip('+')}"))

    def run(self):
        buffer, pending_submit = "", None
        while True:
            chunk = os.read(self.fd, 1024)
            if not chunk:
                return
            buffer += chunk.decode("latin-1")
            while True:
                if pending_submit is not None:
                    end = min((i for i in (buffer.find("\x1a"), buffer.find("\x1b")) if i >= 0), default=-1)
                    if end < 0:
                        break
                    if buffer[end] == "\x1a":
                        self.submit(buffer[:end])
                    else:
                        self.reply()
                    buffer, pending_submit = buffer[end + 1:], None
                    continue
                end = buffer.find("\r")
                if end < 0:
                    break
                line, buffer = buffer[:end], buffer[end + 1:].lstrip("\n")
                if line.strip():
                    try:
                        pending_submit = self.handle(line)
                    except ValueError:
                        self.reply(final="ERROR")
                    if pending_submit is not None:
                        self.write("\r\n> ")


def serve_control(modem, port):
    class Handler(BaseHTTPRequestHandler):
        def send(self, code, body):
            data = json.dumps(body, ensure_ascii=False).encode()
            self.send_response(code)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path != "/sms":
                return self.send(404, {"error": "not found"})
            with modem.lock:
                slots = {i: {k: s[k] for k in ("stat", "sender", "text")} for i, s in modem.slots.items()}
            self.send(200, slots)

        def do_POST(self):
            if self.path != "/sms":
                return self.send(404, {"error": "not found"})
            form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
            sender, text = form.get("sender", [""])[0], form.get("text", [""])[0]
            if not sender or not text:
                return self.send(400, {"error": "sender and text required"})
            try:
                self.send(200, {"index": modem.store_sms(sender, text)})
            except (ValueError, TypeError) as e:
                self.send(400, {"error": str(e)})

        def log_message(self, *args):
            pass

    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument("--device", required=True, help="путь псевдотерминала со стороны модема")
    p.add_argument("--control-port", type=int, required=True, help="HTTP-порт управления на 127.0.0.1")
    p.add_argument("--imei", required=True)
    p.add_argument("--imsi", required=True)
    p.add_argument("--iccid", required=True)
    p.add_argument("--number", required=True, help="собственный номер в формате +E.164")
    p.add_argument("--operator", required=True)
    p.add_argument("--cnum", type=int, default=1, help="1 — номер есть в ответе AT+CNUM")
    p.add_argument("--phonebook", type=int, default=1, help="1 — номер есть в книге ON")
    p.add_argument("--ussd", type=int, default=1, help="0 — USSD-запросы остаются без ответа (+CUSD не приходит)")
    p.add_argument("--rssi", type=int, default=20)
    p.add_argument("--smsc", default="+5491100000001")
    args = p.parse_args()

    modem = Modem(args)
    threading.Thread(target=serve_control, args=(modem, args.control_port), daemon=True).start()
    modem.run()


if __name__ == "__main__":
    main()
