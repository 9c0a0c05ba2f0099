#!/usr/bin/env python3
"""Stand-in for the mod merger, merger/source/merger.py, run by Merger.Merge with the bundled Python:
`python -I -B -X utf8 merger.py merge --game <game> --out <mods>/<name> --log <logs>/merge.log
--mod <mods>/<a> --mod <mods>/<b> ...`.

Copies the mods' files, in the order given, into <out>.tmp, so a later mod's copy of a file replaces an
earlier one; prints "CONFLICT <file>: <earlier mod> and <later mod>, <later mod> kept" for each file
two mods hold with different bytes, and a closing "Merged N files from M mods"; writes the same lines
to the log, then renames <out>.tmp to <out>. Errors go to stderr as "ERROR ..." with exit code 1.
"""
import filecmp
import os
import shutil
import sys

args = sys.argv[1:]
mods = [args[i + 1] for i, a in enumerate(args) if a == "--mod"]
out, log = args[args.index("--out") + 1], args[args.index("--log") + 1]
lines = []


def say(line):
    print(line, flush=True)
    lines.append(line)


def fail(message):
    print("ERROR " + message, file=sys.stderr)
    with open(log, "w", encoding="utf-8") as f:
        f.write("\n".join(lines + ["ERROR " + message]) + "\n")
    sys.exit(1)


if args[:1] != ["merge"] or len(mods) < 2:
    fail("usage: merger.py merge --game <game> --out <folder> --log <file> --mod <a> --mod <b> ...")
if os.path.exists(out):
    fail(f"{out} already exists")
stage = out + ".tmp"
shutil.rmtree(stage, ignore_errors=True)
owner = {}
for mod in mods:
    if not os.path.isdir(mod):
        fail(f"no mod folder {mod}")
    for root, _, files in os.walk(mod):
        for name in files:
            rel = os.path.relpath(os.path.join(root, name), mod)
            target = os.path.join(stage, rel)
            if rel in owner and not filecmp.cmp(target, os.path.join(root, name), shallow=False):
                say(f"CONFLICT {rel.replace(os.sep, '/')}: {os.path.basename(owner[rel])} and "
                    f"{os.path.basename(mod)}, {os.path.basename(mod)} kept")
            os.makedirs(os.path.dirname(target), exist_ok=True)
            shutil.copyfile(os.path.join(root, name), target)
            owner[rel] = mod
say(f"Merged {len(owner)} files from {len(mods)} mods")
os.rename(stage, out)
with open(log, "w", encoding="utf-8") as f:
    f.write("\n".join(lines) + "\n")
