"""Makes the tool packages that stubs/feed/tools/catalog.json lists (the repo keeps no binaries):
python3 stubs/make_tools.py <feed folder>. Each package is a zip holding the tool-package.json the
hub checks against the catalog; it is stored uncompressed with fixed dates, so it has the same
SHA-256 on every run, and that must be the catalog's. The packages carry no assembly: the hub
installs, updates and removes them, and logs that their module assembly is missing."""

import hashlib
import json
import os
import sys
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))


def main():
    folder = os.path.join(sys.argv[1], "tools")
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(HERE, "feed", "tools", "catalog.json"), encoding="utf-8") as f:
        tools = json.load(f)["tools"]
    failed = False
    for tool in tools:
        manifest = {key: tool[key] for key in ("id", "displayName", "version", "entryAssembly", "entryType")}
        path = os.path.join(folder, tool["downloadUrl"].rsplit("/", 1)[-1])
        entry = zipfile.ZipInfo("tool-package.json", (1980, 1, 1, 0, 0, 0))
        # Fixed so the bytes do not depend on the system that runs this.
        entry.create_system, entry.external_attr = 3, 0o644 << 16
        with zipfile.ZipFile(path, "w", zipfile.ZIP_STORED) as package:
            package.writestr(entry, json.dumps(manifest, indent=2))
        with open(path, "rb") as f:
            digest = hashlib.sha256(f.read()).hexdigest()
        matches = digest == tool["sha256"]
        failed |= not matches
        print("%s %s%s" % (digest, path, "" if matches else "  (catalog says %s)" % tool["sha256"]))
    sys.exit(1 if failed else 0)


if __name__ == "__main__":
    main()
