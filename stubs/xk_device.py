"""Stands in for an ESP32-S3 board that speaks the XKUC commands over its UART (USB CP210x bridge).

python3 stubs/xk_device.py [--mac AA:BB:CC:DD:EE:01] [--serial <p_serial>] [--version 0.0.0] [--silent]

Opens a pseudo-terminal and prints its path as the first line; the hub's serial clients open that
path as their port. Answers INFO?, PSERIAL?, WIFI?, CHANGESSID, RSTWIFI and SETLEDTEST from its own
state, each reply ending in a line OK or ERROR. INFO? is read from a 16 MiB flash image kept in
flash_image_path(port), which the esptool stand-in writes. --silent reads but never answers."""

import argparse
import os
import signal
import struct
import sys
import tempfile
import tty

FLASH_SIZE = 16 * 1024 * 1024
PARTITION_TABLE_OFFSET = 0x8000
PARTITION_TABLE_SIZE = 0xC00


def flash_image_path(port):
    folder = os.environ.get("XK_DEVICE_STANDIN_DIR") or os.path.join(tempfile.gettempdir(), "xk-device-standin")
    return os.path.join(folder, port.strip("/").replace("/", "_") + ".bin")


def read_partitions(image):
    image.seek(PARTITION_TABLE_OFFSET)
    table = image.read(PARTITION_TABLE_SIZE)
    partitions = {}
    for start in range(0, len(table) - 31, 32):
        magic, _, _, offset, size = struct.unpack_from("<HBBII", table, start)
        if magic != 0x50AA:
            break
        name = table[start + 12:start + 28].split(b"\0", 1)[0].decode("ascii", "replace")
        partitions[name] = (offset, size)
    return partitions


def boot_info(path, default_version):
    """(sw_ver, partition_addr) of the partition the bootloader would start."""
    with open(path, "rb") as image:
        partitions = read_partitions(image)
        boot = "factory"
        if "otadata" in partitions:
            image.seek(partitions["otadata"][0])
            if image.read(32) != b"\xff" * 32:
                boot = "ota_0"
        if boot not in partitions:
            return default_version, 0
        offset = partitions[boot][0]
        image.seek(offset + 32)
        desc = image.read(48)
        if len(desc) == 48 and struct.unpack_from("<I", desc)[0] == 0xABCD5432:
            return desc[16:48].split(b"\0", 1)[0].decode("ascii", "replace"), offset
        return default_version, offset


class Device:
    def __init__(self, args, image_path):
        self.args = args
        self.image_path = image_path
        self.ssid = ""
        self.password = ""
        self.hidden = 0
        self.led = 0

    def answer(self, line):
        command = line[5:] if line.upper().startswith("XKUC+") else line
        name, _, rest = command.partition(",")
        if name == "INFO?":
            version, address = boot_info(self.image_path, self.args.version)
            return ["mac: " + self.args.mac, "sw_ver: " + version, "partition_addr: 0x%X" % address, "OK"]
        if name == "PSERIAL?":
            return ["p_serial: " + self.args.serial, "OK"]
        if name == "WIFI?":
            return ["written_ssid: " + self.ssid, "written_pass: " + self.password,
                    "hidden_network: %d" % self.hidden, "OK"]
        if name == "CHANGESSID":
            # CHANGESSID,<ssid>,<password>[,hidden=0|1]; without the argument the network is visible.
            fields = rest.split(",")
            hidden = "hidden=0"
            if len(fields) == 3:
                hidden = fields.pop()
            if len(fields) != 2 or not fields[0] or hidden not in ("hidden=0", "hidden=1"):
                return ["ERROR"]
            self.ssid, self.password, self.hidden = fields[0], fields[1], int(hidden[-1])
            return ["OK"]
        if name == "RSTWIFI" and not rest:
            self.ssid, self.password, self.hidden = "", "", 0
            return ["OK"]
        if name == "SETLEDTEST" and rest.isdigit():
            self.led = int(rest)
            return ["OK"]
        return ["ERROR"]


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--mac", default="AA:BB:CC:DD:EE:01")
    parser.add_argument("--serial")
    parser.add_argument("--version", default="0.0.0")
    parser.add_argument("--silent", action="store_true")
    args = parser.parse_args()
    args.mac = args.mac.upper()
    args.serial = args.serial or "XK" + args.mac.replace(":", "")[-6:]

    master, slave = os.openpty()
    tty.setraw(slave)
    # The slave fd stays open here, so a client closing the port never hangs the pty up.
    port = os.ttyname(slave)
    image_path = flash_image_path(port)
    os.makedirs(os.path.dirname(image_path), exist_ok=True)
    with open(image_path, "wb") as image:
        image.write(b"\xff" * FLASH_SIZE)

    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    device = Device(args, image_path)
    print(port, flush=True)
    pending = b""
    try:
        while True:
            pending += os.read(master, 1024)
            *lines, pending = pending.replace(b"\r", b"\n").split(b"\n")
            for raw in lines:
                line = raw.decode("utf-8", "replace").strip()
                if line and not args.silent:
                    # One write per reply, so a reader never sees half of it.
                    os.write(master, ("\r\n".join(device.answer(line)) + "\r\n").encode())
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(image_path)


if __name__ == "__main__":
    main()
