#!/usr/bin/env python3
# Stand-in for the real vario sensor: a test aid for the configuration tool, not the product.
# It plays the sensor on a pseudo-terminal and follows /work/shared/sensor-protocol.md.
# Python 3, standard library only.  Start:  python3 sensor.py [--link /dev/ttyUSB7]
import argparse
import os
import select
import signal
import struct
import sys
import time
import tty

ACK, NAK = 0x06, 0x15
CP_INVALIDATE, CP_LDR_MODE, CP_NEW_CODE, CP_RESET = 0x02, 0x03, 0x04, 0x09
CP_EINST_LESEN, CP_EINST_SCHREIBEN, CP_UNIDISPLAY = 0x20, 0x21, 0x30
BLOCK_SIZE = 192   # Marshal.SizeOf(struct_Einstellungen) with C[19]; checksum at 190
PAGE_SIZE = 64
CMD_TIMEOUT = 2.0

# Texts as in src/Einstellungen.cs (row 0 German, row 1 English).
TELEMETRIE = [["bitte wählen!", "Futaba", "JR DMSS", "HoTT Vario", "Jeti EX", "M-Link", "FrSky",
               "Spektrum", "PowerBox", "HoTT GAM"],
              ["please select!", "Futaba", "JR DMSS", "HoTT Vario", "Jeti EX", "M-Link", "FrSky",
               "Spektrum", "PowerBox", "HoTT GAM"]]
VARIOTON = [["aus", "auf/ab", "auf", "ab"], ["off", "up/dn", "up", "dn"]]
VARIOFILTER = [["sehr langsam", "langsam", "mittel", "schnell"], ["very slow", "slow", "medium", "fast"]]

# Menu entries: (German name, English name, offset of the UInt16 in the block, texts, min, max)
MENU = [("Telemetrie", "Telemetry", 8, TELEMETRIE, 1, 9),
        ("Vario-Ton", "Vario tone", 20, VARIOTON, 0, 3),
        ("Vario-Filter", "Vario filter", 22, VARIOFILTER, 0, 3)]


def log(msg):
    sys.stderr.write("sensor: %s\n" % msg)
    sys.stderr.flush()


def crc16(data):
    """CRC-16-CCITT, polynomial 0x1021, initial value 0, no reflection, no final XOR."""
    crc = 0
    for b in data:
        crc ^= b << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021) if crc & 0x8000 else (crc << 1)
            crc &= 0xFFFF
    return crc


def seal(block):
    """Renew the checksum in bytes 190..191 (low byte first)."""
    struct.pack_into("<H", block, 190, crc16(block[:190]))


def block_ok(block):
    return len(block) == BLOCK_SIZE and struct.unpack_from("<H", block, 190)[0] == crc16(block[:190])


def default_block(serial, hardware, firmware):
    b = bytearray(BLOCK_SIZE)
    struct.pack_into("<12H", b, 0,
                     serial, firmware, 0, hardware,  # Seriennummer, Firmware, Beta, Hardware
                     3,        # Telemetrie_Auswahl: HoTT Vario
                     0, 0,     # Datenrate, Rx_Steuerung
                     2, 3, 0,  # Vario_Schwelle_Steigen, _Sinken, Vario_Faktor
                     1, 2)     # Vario_Ton, Vario_Filter
    # bytes 24..29: sanftes_Nullen_aus, Sprache, TEK_Beiwert, TEK_Modus, Totzone_HoTT_aus, frei1
    b[24:30] = bytes([0, 0, 0, 0, 0, 0])
    # i16_A[17] at 30..63 stays 0; u32 Jeti_EX_Ausblenden at 64 stays 0
    struct.pack_into("<H", b, 68, 21)            # FrSky_Adresse
    b[70] = 1                                    # fixe_Seriennummer
    b[71] = 0                                    # Robbe_T_Box
    b[72:80] = bytes(range(1, 9))                # SBUS_Startslot[8]
    b[80] = 0                                    # Spektrum_Sensoren
    b[81] = 3                                    # Spektrum_Nummer
    b[82:92] = bytes([7, 16, 6, 16, 9, 10, 11, 16, 16, 16])  # M-Link Vario .. Speed_Max
    b[92:100] = bytes([16] * 8)                  # M-Link frei[8]
    b[100] = 0                                   # P2Bus_Adresse (101 frei2)
    # i16_B[20] at 102..141 stays 0
    struct.pack_into("<Hhhhh", b, 142, 0, 200, 450, 200, 30)  # Alarme, Hoehe, Rx_U, Speed max/min
    # C[19] at 152..189 stays 0; checksum at 190..191
    seal(b)
    return b


def ascii_display(text):
    for a, r in (("ä", "ae"), ("ö", "oe"), ("ü", "ue"), ("Ä", "Ae"), ("Ö", "Oe"), ("Ü", "Ue"),
                 ("ß", "ss")):
        text = text.replace(a, r)
    text = text.encode("ascii", "replace").decode("ascii")
    return text[:16].ljust(16)


class Sensor:
    def __init__(self, args):
        self.name = args.name
        self.serial = args.serial
        self.hardware = args.hardware
        self.firmware = args.firmware
        self.bootloader = args.bootloader
        self.block = default_block(args.serial, args.hardware, args.firmware)
        self.pages = {}
        self.menu_pos = 0
        self.editing = False

    # --- identification -------------------------------------------------------------------
    def identification(self):
        name = self.name.encode("ascii", "replace")[:32].ljust(32, b"\0")
        return name + struct.pack("<4H", self.serial, self.hardware, self.firmware,
                                  self.bootloader)

    # --- firmware -------------------------------------------------------------------------
    def reset(self):
        page0 = self.pages.get(0)
        if page0 is None:
            log("CP_Reset: no new firmware, keeps %s %d" % (self.name, self.firmware))
            return
        name = page0[:32].split(b"\0", 1)[0].decode("ascii", "replace")
        version = struct.unpack_from("<H", page0, 32)[0]
        log("CP_Reset: new firmware '%s' version %d (%d pages)" % (name, version, len(self.pages)))
        self.name, self.firmware = name, version
        struct.pack_into("<H", self.block, 2, version)
        seal(self.block)
        self.pages = {}

    # --- display --------------------------------------------------------------------------
    def key(self, k):
        entry = MENU[self.menu_pos]
        offset, lo, hi = entry[2], entry[4], entry[5]
        if k == 2:                                   # Ent
            self.editing = not self.editing
        elif k == 4:                                 # Esc
            self.editing = False
        elif k in (1, 3) and not self.editing:       # step through the entries
            self.menu_pos = (self.menu_pos + (1 if k == 3 else -1)) % len(MENU)
        elif k in (1, 3):                            # change the value
            value = struct.unpack_from("<H", self.block, offset)[0]
            if value < lo or value > hi:
                value = lo if k == 3 else hi
            elif k == 3:
                value = lo if value >= hi else value + 1
            else:
                value = hi if value <= lo else value - 1
            struct.pack_into("<H", self.block, offset, value)
            seal(self.block)
            log("  %s := %d" % (entry[1], value))

    def display(self):
        lang = 1 if self.block[25] == 1 else 0
        name_de, name_en, offset, texts, _, _ = MENU[self.menu_pos]
        value = struct.unpack_from("<H", self.block, offset)[0]
        table = texts[lang]
        text = table[value] if value < len(table) else str(value)
        if self.editing:
            hint = "-/+ Wert Ent/Esc" if lang == 0 else "-/+ val Ent/Esc"
        else:
            hint = "-/+ Menue  Ent" if lang == 0 else "-/+ menu  Ent"
        lines = [self.name,
                 "%d/%d %s" % (self.menu_pos + 1, len(MENU), name_en if lang else name_de),
                 ("> " if self.editing else "  ") + text,
                 hint]
        return "".join(ascii_display(line) for line in lines).encode("ascii")


class Port:
    """Reads from the pty master with a pending buffer, so commands may arrive in pieces."""

    def __init__(self, fd):
        self.fd = fd
        self.buf = bytearray()

    def fill(self, timeout):
        r, _, _ = select.select([self.fd], [], [], timeout)
        if r:
            try:
                data = os.read(self.fd, 4096)
            except OSError:
                data = b""
            if not data:                      # should not happen: we keep the slave open
                time.sleep(0.05)
            self.buf += data

    def read(self, n, deadline):
        while len(self.buf) < n:
            left = deadline - time.monotonic()
            if left <= 0:
                return None
            self.fill(left)
        data, self.buf = bytes(self.buf[:n]), self.buf[n:]
        return data

    def drop(self):
        dropped, self.buf = len(self.buf), bytearray()
        return dropped

    def write(self, data):
        view = memoryview(data)
        while view:
            n = os.write(self.fd, view)
            view = view[n:]


def serve(port, sensor, power_on_at):
    powered = power_on_at <= time.monotonic()
    if not powered:
        log("switched off until %.1f s from now" % (power_on_at - time.monotonic()))
    while True:
        if not powered:
            port.fill(max(0.0, min(0.5, power_on_at - time.monotonic())))
            n = port.drop()
            if n:
                log("switched off: dropped %d byte(s)" % n)
            if time.monotonic() >= power_on_at:
                powered = True
                log("power on")
            continue
        if not port.buf:
            port.fill(1.0)
            continue
        cmd = port.read(1, time.monotonic() + 1)[0]
        deadline = time.monotonic() + CMD_TIMEOUT
        if cmd == CP_INVALIDATE:
            sensor.pages = {}
            log("CP_Invalidate: image erased -> ACK")
            port.write(bytes([ACK]))
        elif cmd == CP_LDR_MODE:
            log("CP_LDR_Mode -> ACK + identification (%s, serial %d, hw %d, fw %d, bl %d)"
                % (sensor.name, sensor.serial, sensor.hardware, sensor.firmware, sensor.bootloader))
            port.write(bytes([ACK]) + sensor.identification())
        elif cmd == CP_NEW_CODE:
            data = port.read(2 + PAGE_SIZE + 2, deadline)
            if data is None:
                log("CP_New_Code: timeout, dropped %d byte(s)" % port.drop())
                continue
            page = struct.unpack_from("<H", data, 0)[0]
            crc = struct.unpack_from("<H", data, 66)[0]
            if crc != crc16(data[:66]):
                log("CP_New_Code page %d: CRC wrong -> NAK" % page)
                port.write(bytes([NAK]))
            else:
                sensor.pages[page] = data[2:66]
                log("CP_New_Code page %d -> ACK" % page)
                port.write(bytes([ACK]))
        elif cmd == CP_RESET:
            sensor.reset()
            port.write(bytes([ACK]))
        elif cmd == CP_EINST_LESEN:
            log("CP_Einstellungen_Lesen -> ACK + block")
            port.write(bytes([ACK]) + bytes(sensor.block))
        elif cmd == CP_EINST_SCHREIBEN:
            data = port.read(BLOCK_SIZE, deadline)
            if data is None:
                log("CP_Einstellungen_Schreiben: timeout, dropped %d byte(s)" % port.drop())
                continue
            if block_ok(data):
                sensor.block = bytearray(data)
                log("CP_Einstellungen_Schreiben: stored -> ACK")
                port.write(bytes([ACK]))
            else:
                log("CP_Einstellungen_Schreiben: checksum wrong -> NAK")
                port.write(bytes([NAK]))
        elif cmd == CP_UNIDISPLAY:
            data = port.read(1, deadline)
            if data is None:
                log("CP_UniDisplay: timeout")
                continue
            key = data[0]
            log("CP_UniDisplay key %d (%s) -> ACK + display"
                % (key, ["none", "Minus", "Ent", "Plus", "Esc"][key] if key <= 4 else "?"))
            sensor.key(key)
            port.write(bytes([ACK]) + sensor.display())
        else:
            log("unknown command 0x%02X -> NAK" % cmd)
            port.write(bytes([NAK]))


def main():
    ap = argparse.ArgumentParser(description="Stand-in vario sensor on a pseudo-terminal (test aid).")
    ap.add_argument("--link", help="create a symlink PATH -> pty slave (e.g. /dev/ttyUSB7)")
    ap.add_argument("--power-on-after", type=float, default=0.0, metavar="SECONDS",
                    help="ignore all bytes for this long after start (power switched on late)")
    ap.add_argument("--name", default="VarioSensor")
    ap.add_argument("--serial", type=int, default=1234)
    ap.add_argument("--hardware", type=int, default=100)
    ap.add_argument("--firmware", type=int, default=105)
    ap.add_argument("--bootloader", type=int, default=101)
    args = ap.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)            # the slave fd stays open, so reads on master never get EIO
    path = os.ttyname(slave)
    link = None

    def stop(signum, _frame):
        raise SystemExit(128 + signum)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    signal.signal(signal.SIGHUP, stop)
    try:
        if args.link:
            if os.path.islink(args.link):
                os.unlink(args.link)
            os.symlink(path, args.link)
            link = args.link
        print("PORT %s" % path, flush=True)
        log("%s serial %d hw %d fw %d bl %d on %s%s" % (args.name, args.serial, args.hardware,
            args.firmware, args.bootloader, path, " (link %s)" % link if link else ""))
        serve(Port(master), Sensor(args), time.monotonic() + args.power_on_after)
    finally:
        if link and os.path.islink(link):
            os.unlink(link)
        os.close(master)
        os.close(slave)


if __name__ == "__main__":
    main()
