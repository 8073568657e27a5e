"""Stands in for `python3 -m esptool`: chip_id, read_flash, write_flash, erase_region and
erase_flash on the flash image that stubs/xk_device.py keeps for the port (xk_device.flash_image_path)."""

import argparse
import hashlib
import os
import sys

from xk_device import flash_image_path

FLASH_SIZE = 16 * 1024 * 1024
SECTOR = 0x1000
BLOCK = 0x4000


def fail(message):
    print("A fatal error occurred: " + message, file=sys.stderr)
    sys.exit(2)


def number(text):
    return int(text, 0)


def erase(image, offset, size):
    image.seek(offset)
    image.write(b"\xff" * size)


def write_flash(image, pairs):
    if len(pairs) % 2:
        fail("Values to write_flash must be given as address-filename pairs.")
    for offset_text, path in zip(pairs[0::2], pairs[1::2]):
        offset = number(offset_text)
        with open(path, "rb") as source:
            data = source.read()
        if offset % SECTOR:
            fail("Flash address 0x%08x is not aligned to a 0x%x byte flash sector." % (offset, SECTOR))
        if offset + len(data) > FLASH_SIZE:
            fail("File %s (length %d) at offset %d will not fit in %d bytes of flash." % (path, len(data), offset, FLASH_SIZE))
        # Like the real chip, whole sectors are erased before they are written.
        erase(image, offset, -(-len(data) // SECTOR) * SECTOR)
        for start in range(0, max(len(data), 1), BLOCK):
            print("Writing at 0x%08x... (%d %%)" % (offset + start, start * 100 // max(len(data), 1)), flush=True)
            image.seek(offset + start)
            image.write(data[start:start + BLOCK])
        print("Writing at 0x%08x... (100 %%)" % (offset + len(data)))
        print("Wrote %d bytes at 0x%08x." % (len(data), offset))
        image.seek(offset)
        if hashlib.md5(image.read(len(data))).digest() != hashlib.md5(data).digest():
            fail("MD5 of file does not match data in flash!")
        print("Hash of data verified.")


def main():
    parser = argparse.ArgumentParser(prog="esptool")
    parser.add_argument("--chip", default="auto")
    parser.add_argument("--port", required=True)
    parser.add_argument("--baud", type=int, default=115200)
    parser.add_argument("--before", default="default_reset")
    parser.add_argument("--after", default="hard_reset")
    commands = parser.add_subparsers(dest="command", required=True)
    commands.add_parser("chip_id")
    read = commands.add_parser("read_flash")
    read.add_argument("offset", type=number)
    read.add_argument("size", type=number)
    read.add_argument("file")
    write = commands.add_parser("write_flash")
    for option in ("--flash_mode", "--flash_size", "--flash_freq"):
        write.add_argument(option)
    write.add_argument("pairs", nargs="+")
    region = commands.add_parser("erase_region")
    region.add_argument("offset", type=number)
    region.add_argument("size", type=number)
    commands.add_parser("erase_flash")
    args = parser.parse_args()

    path = flash_image_path(args.port)
    print("esptool.py v%s" % __import__("esptool").__version__)
    print("Serial port " + args.port)
    if not os.path.exists(path):
        fail("Could not open port %s, the port doesn't exist" % args.port)
    print("Connecting....")
    if args.chip not in ("auto", "esp32s3"):
        fail("This chip is ESP32-S3, not %s. Wrong --chip argument?" % args.chip.upper())
    print("Chip is ESP32-S3 (QFN56) (revision v0.2)")

    with open(path, "r+b") as image:
        if args.command == "chip_id":
            print("Warning: ESP32-S3 has no Chip ID. Reading MAC instead.")
        elif args.command == "read_flash":
            if args.offset + args.size > FLASH_SIZE:
                fail("Reading %d bytes at 0x%x would go past the end of flash." % (args.size, args.offset))
            image.seek(args.offset)
            with open(args.file, "wb") as target:
                target.write(image.read(args.size))
            print("Read %d bytes at 0x%08x." % (args.size, args.offset))
        elif args.command == "write_flash":
            write_flash(image, args.pairs)
        elif args.command == "erase_region":
            if args.offset % SECTOR or args.size % SECTOR:
                fail("Offset and size to erase must be multiples of the 0x%x sector size." % SECTOR)
            erase(image, args.offset, args.size)
            print("Erased %d bytes at 0x%08x." % (args.size, args.offset))
        else:
            erase(image, 0, FLASH_SIZE)
            print("Chip erase completed successfully.")

    if args.after != "no_reset":
        print("Hard resetting via RTS pin...")


if __name__ == "__main__":
    main()
