#!/usr/bin/env python3
"""Stand-in for the engine's file packer, engine/out/bb-zstdpack.exe, run by ZstdFiles.Convert:
`bb-zstdpack.exe convert --game <game> --out <game>-zstd`, then `verify` with the same folders.

  convert  packs every file of the game folder into <out>/<path>.zst (zlib here: Python has no zstd, and
           only the engine reads these bytes) and writes <out>/bbzstd.manifest, one
           "F\t<path>\t<packed bytes>\t<sha256>\t<bytes>" line a file and "DONE" once all are in;
           "Progress N/M" is redrawn with \r as it goes.
  verify   unpacks every file the manifest lists and compares it with the game's: "Verified N files",
           or "MISMATCH <path>" and exit code 1.
A game folder that does not exist is an error line and exit code 1.
"""
import hashlib
import os
import sys
import zlib

args = sys.argv[1:]
verb, game, out = args[0], args[args.index("--game") + 1], args[args.index("--out") + 1]
manifest = os.path.join(out, "bbzstd.manifest")
if not os.path.isdir(game):
    sys.exit(f"ERROR: no game folder {game}")

if verb == "convert":
    files = sorted(os.path.relpath(os.path.join(r, n), game) for r, _, names in os.walk(game) for n in names)
    os.makedirs(out, exist_ok=True)
    with open(manifest, "w", encoding="utf-8") as m:
        for i, rel in enumerate(files, 1):
            data = open(os.path.join(game, rel), "rb").read()
            packed = zlib.compress(data, 9)
            os.makedirs(os.path.dirname(os.path.join(out, rel + ".zst")), exist_ok=True)
            with open(os.path.join(out, rel + ".zst"), "wb") as f:
                f.write(packed)
            m.write(f"F\t{rel.replace(os.sep, '/')}\t{len(packed)}\t{hashlib.sha256(data).hexdigest()}\t{len(data)}\n")
            print(f"\rProgress {i}/{len(files)}", end="", flush=True)
        m.write("DONE\n")
    print(f"\rpacked {len(files)} files into {out}", flush=True)
elif verb == "verify":
    count = 0
    for line in open(manifest, encoding="utf-8"):
        if line.startswith("F\t"):
            rel = line.split("\t")[1]
            with open(os.path.join(out, rel + ".zst"), "rb") as f, open(os.path.join(game, rel), "rb") as g:
                if zlib.decompress(f.read()) != g.read():
                    print(f"MISMATCH {rel}", flush=True)
                    sys.exit(1)
            count += 1
    print(f"Verified {count} files", flush=True)
else:
    sys.exit(f"unknown verb {verb}")
