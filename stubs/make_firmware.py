"""Makes the tiny stand-in firmware files that stubs/feed/ota/manifest.json names (no binaries are
kept in the repo): python3 stubs/make_firmware.py <folder>. The files are the same on every run,
so their SHA-256 match the manifest; it prints them. It also writes custom-package.zip, a package
for the Auto tab's custom option."""

import hashlib
import os
import struct
import sys
import zipfile

# (name, type, subtype, offset, size) as in an ESP-IDF partition table with a factory app.
PARTITIONS = [
    ("nvs", 1, 2, 0x9000, 0x4000),
    ("otadata", 1, 0, 0xD000, 0x2000),
    ("factory", 0, 0x00, 0x10000, 0x100000),
    ("ota_0", 0, 0x10, 0x110000, 0x100000),
]
MODELS = [("xk-plug", "1.4.2"), ("xk-switch", "2.0.1")]


def app_image(project, version):
    # Image header (magic 0xE9), then esp_app_desc_t at offset 32: magic, version at +48,
    # project name at +80.
    image = bytearray(b"\xe9" + bytes(31))
    image += struct.pack("<I", 0xABCD5432) + bytes(12)
    image += version.encode().ljust(32, b"\0") + project.encode().ljust(32, b"\0")
    return bytes(image.ljust(256, b"\0"))


def main(folder):
    os.makedirs(folder, exist_ok=True)
    table = b"".join(struct.pack("<HBBII16s4x", 0x50AA, t, s, o, n, name.encode()) for name, t, s, o, n in PARTITIONS)
    files = {
        "bootloader.bin": b"\xe9\x03\x02\x4f" + bytes(60),
        "partition-table.bin": table + b"\xff" * 32,
        "ota_data_initial.bin": b"\xff" * 0x2000,
    }
    for project, version in MODELS:
        files["%s-%s.bin" % (project, version)] = app_image(project, version)
    for name, data in files.items():
        with open(os.path.join(folder, name), "wb") as f:
            f.write(data)
        print(hashlib.sha256(data).hexdigest(), name)
    with zipfile.ZipFile(os.path.join(folder, "custom-package.zip"), "w", zipfile.ZIP_DEFLATED) as package:
        for name in ("bootloader.bin", "partition-table.bin", "ota_data_initial.bin"):
            package.writestr(name, files[name])
        package.writestr("factory.bin", app_image("xk-custom", "9.9.0-custom"))
        package.writestr("ota_0.bin", app_image("xk-custom", "9.9.0-custom"))


if __name__ == "__main__":
    main(sys.argv[1] if len(sys.argv) > 1 else "stubs/feed/ota")
