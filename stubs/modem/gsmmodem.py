#!/usr/bin/env python3
"""Stand-in for the GSM modem, a device: answers AT commands on a pseudo-terminal like a GSM modem
in PDU mode (3GPP TS 27.007, 27.005), and does what the network does with what it is given.

  gsmmodem.py --link PATH [--pin PIN] [--dir DIR]

PATH becomes a link to the pty: the service's PortName. Mono's SerialPort needs libptyserial.so
(ptyserial.c) preloaded to open it. The SIM needs PIN (given here) before SMS commands; a wrong one
gives +CME ERROR: 16. Each SMS-SUBMIT taken by AT+CMGS is decoded and written to DIR/sent.txt as
"reference<TAB>number<TAB>text"; when it asks for a status report, an SMS-STATUS-REPORT for that
reference is stored among the messages. SMS-DELIVER PDUs in hex, one a line, put in
DIR/incoming.pdu become stored incoming messages. Prints "port opened" and "port closed".
"""
import argparse
import datetime
import os
import select
import time
import tty

GSM = ("@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\x1bÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?"
       "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà")
EXTENSION = {0x14: "^", 0x28: "{", 0x29: "}", 0x2F: "\\", 0x3C: "[", 0x3D: "~", 0x3E: "]", 0x40: "|", 0x65: "€"}


def unpack7(data, count, first):
    """Decodes the septets first..count-1 of 7-bit packed data."""
    text, escape = "", False
    for i in range(first, count):
        bit = i * 7
        septet = data[bit // 8] >> (bit % 8)
        if bit % 8 > 1:
            septet |= data[bit // 8 + 1] << (8 - bit % 8)
        septet &= 0x7F
        if escape:
            text += EXTENSION.get(septet, GSM[septet])
        elif septet != 0x1B:
            text += GSM[septet]
        escape = not escape and septet == 0x1B
    return text


def semi_octets(digits):
    digits += "F" * (len(digits) % 2)
    return bytes(int(digits[i + 1] + digits[i], 16) for i in range(0, len(digits), 2))


def address(number):
    """An SMSC address field: length in octets, type, digits."""
    digits = number.lstrip("+")
    value = bytes([0x91 if number.startswith("+") else 0x81]) + semi_octets(digits)
    return bytes([len(value)]) + value


def timestamp():
    now = datetime.datetime.now().astimezone()
    quarters = int(now.utcoffset().total_seconds() // 900)
    zone = abs(quarters)
    return semi_octets(now.strftime("%y%m%d%H%M%S")) + bytes([((zone % 10) << 4) | (zone // 10) | (0x08 if quarters < 0 else 0)])


def decode_submit(tpdu):
    """Gives the number, text, status-report request and destination field of an SMS-SUBMIT."""
    first = tpdu[0]
    if first & 0x03 != 0x01:
        raise ValueError("not an SMS-SUBMIT")
    digits, kind = tpdu[2], tpdu[3]
    end = 4 + (digits + 1) // 2
    number = "".join("%X%X" % (b & 0x0F, b >> 4) for b in tpdu[4:end])[:digits]
    if kind & 0x70 == 0x10:
        number = "+" + number
    destination = tpdu[2:end]
    coding = tpdu[end + 1]
    position = end + 2 + {0: 0, 2: 1, 1: 7, 3: 7}[(first >> 3) & 0x03]
    length, data = tpdu[position], tpdu[position + 1:]
    header = data[0] + 1 if first & 0x40 else 0
    alphabet = (coding >> 2) & 0x03
    if len(data) != (length if alphabet else (length * 7 + 7) // 8):
        raise ValueError("user data length")
    if alphabet == 2:
        text = data[header:length].decode("utf-16-be")
    elif alphabet == 1:
        text = data[header:length].decode("latin-1")
    else:
        text = unpack7(data, length, (header * 8 + 6) // 7)
    return number, text, bool(first & 0x20), destination


class Modem:
    def __init__(self, master, pin, folder):
        self.master, self.pin, self.folder = master, pin, folder
        self.echo, self.cmee, self.pin_ok, self.smsc = True, 0, False, ""
        self.line, self.pdu_length, self.pdu = "", None, ""
        self.messages, self.next_index, self.reference = {}, 1, 0

    def write(self, text):
        os.write(self.master, text.encode("latin-1"))

    def reply(self, text):
        self.write("\r\n%s\r\n" % text)

    def error(self, kind, code):
        self.reply("+%s ERROR: %d" % (kind, code) if self.cmee else "ERROR")

    def feed(self, data):
        for c in data:
            if self.pdu_length is not None:
                if c == "\x1a":
                    self.submit()
                elif c == "\x1b":
                    self.pdu_length = None
                    self.reply("OK")
                elif c not in "\r\n":
                    self.pdu += c
                    if self.echo:
                        self.write(c)
                continue
            if self.echo:
                self.write(c)
            if c in "\r\n":
                command, self.line = self.line.strip(), ""
                if command:
                    self.command(command)
            else:
                self.line += c

    def store_incoming(self):
        path = os.path.join(self.folder, "incoming.pdu")
        if os.path.exists(path):
            with open(path) as f:
                for pdu in f.read().split():
                    self.store(0, pdu)
            os.remove(path)

    def store(self, status, pdu):
        self.messages[self.next_index] = [status, pdu.upper()]
        self.next_index += 1

    def show(self, header, index):
        status, pdu = self.messages[index]
        self.reply("%s%d,,%d\r\n%s" % (header, status, len(pdu) // 2 - int(pdu[:2], 16) - 1, pdu))
        self.messages[index][0] = 1

    def command(self, line):
        upper = line.upper()
        name, _, argument = upper.partition("=")
        value = line.partition("=")[2].strip().strip('"')
        if not upper.startswith("AT"):
            return self.reply("ERROR")
        if name == "ATZ":
            self.echo, self.cmee = True, 0
        elif name in ("ATE0", "ATE1"):
            self.echo = name == "ATE1"
        elif name == "AT+CMEE":
            self.cmee = int(argument)
        elif name == "AT+CPIN?":
            self.reply("+CPIN: READY" if self.pin_ok else "+CPIN: SIM PIN")
        elif name == "AT+CPIN":
            if self.pin_ok or value != self.pin:
                return self.error("CME", 3 if self.pin_ok else 16)
            self.pin_ok = True
        elif name == "AT+CGMI":
            self.reply("Stand-in")
        elif name == "AT+CGMM":
            self.reply("GSM modem stand-in")
        elif name == "AT+CSQ":
            self.reply("+CSQ: 20,99")
        elif name in ("AT+CSCA?", "AT+CSCA", "AT+CMGF", "AT+CMGL", "AT+CMGR", "AT+CMGD", "AT+CMGS") and not self.pin_ok:
            return self.error("CMS", 311)
        elif name == "AT+CSCA?":
            if not self.smsc:
                return self.error("CMS", 330)
            self.reply('+CSCA: "%s",%d' % (self.smsc, 145 if self.smsc.startswith("+") else 129))
        elif name == "AT+CSCA":
            self.smsc = value.split('"')[0].split(",")[0]
        elif name == "AT+CMGF" and argument in ("0", "1"):
            pass
        elif name == "AT+CMGL":
            self.store_incoming()
            for index in sorted(self.messages):
                if argument == "4" or self.messages[index][0] == int(argument):
                    self.show("+CMGL: %d," % index, index)
        elif name in ("AT+CMGR", "AT+CMGD"):
            self.store_incoming()
            index = int(argument.split(",")[0])
            if index not in self.messages:
                return self.error("CMS", 321)
            if name == "AT+CMGR":
                self.show("+CMGR: ", index)
            else:
                del self.messages[index]
        elif name == "AT+CMGS":
            self.pdu_length, self.pdu = int(argument), ""
            return self.write("\r\n> ")
        elif name != "AT":
            return self.reply("ERROR")
        self.reply("OK")

    def submit(self):
        length, self.pdu_length = self.pdu_length, None
        try:
            pdu = bytes.fromhex(self.pdu)
            tpdu = pdu[1 + pdu[0]:]
            if len(tpdu) != length:
                raise ValueError("length")
            number, text, report, destination = decode_submit(tpdu)
        except (ValueError, IndexError, UnicodeDecodeError):
            return self.error("CMS", 304)
        if pdu[0] == 0 and not self.smsc:
            return self.error("CMS", 330)
        self.reference = (self.reference + 1) % 256
        escaped = text.replace("\\", "\\\\").replace("\t", "\\t").replace("\n", "\\n")
        with open(os.path.join(self.folder, "sent.txt"), "a", encoding="utf-8") as f:
            f.write("%d\t%s\t%s\n" % (self.reference, number, escaped))
        if report:
            now = timestamp()
            tpdu = bytes([0x06, self.reference]) + destination + now + now + bytes([0x00])
            self.store(0, (address(self.smsc) + tpdu).hex())
        self.reply("+CMGS: %d" % self.reference)
        self.reply("OK")


def main():
    parser = argparse.ArgumentParser(description="GSM modem stand-in on a pseudo-terminal")
    parser.add_argument("--link", required=True)
    parser.add_argument("--pin", default="1234")
    parser.add_argument("--dir", default=".")
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)
    os.close(slave)
    modem = Modem(master, args.pin, args.dir)
    print("modem ready on %s" % args.link, flush=True)

    poller = select.poll()
    poller.register(master, select.POLLIN)
    opened = False
    while True:
        events = poller.poll(100)
        if events and events[0][1] & select.POLLHUP:
            if opened:
                print("port closed", flush=True)
                opened = False
            time.sleep(0.05)
        elif events:
            if not opened:
                print("port opened", flush=True)
                opened = True
            modem.feed(os.read(master, 4096).decode("latin-1"))


if __name__ == "__main__":
    main()
