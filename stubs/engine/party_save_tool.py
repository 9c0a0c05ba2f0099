#!/usr/bin/env python3
"""Stand-in for the seamless port's party save tool, party_save_tool.py in the seamless scripts folder.

SeamlessSession runs it with the port's Python as `party_save_tool.py <verb> --user <user folder> [argument]`
and shows what it prints; list and copy come under the `offline` verb, as its offline tool sends them. Saves are the JSON hunters the save editor stand-in keeps: party ones under
<user>/savedata_party/1/<title>/SPRJ0005/userdata000N, single-player ones under savedata/.
  list         JSON [{"slot", "name", "level", "replaces"}]: the party hunters, and the single-player
               hunter in the same slot each would replace (null for an empty slot).
  copy <slot>  copies that party hunter into the same single-player slot without its party-only state,
               after copying the single-player saves to <user>/save_backups/<stamp>-solo-before-party-copy.
  check        one line a party hunter: readable or not (exit code 1 when one is not).
"""
import glob
import json
import os
import shutil
import sys
import time

args = sys.argv[1:]
user = "."
if "--user" in args:
    at = args.index("--user")
    user = args[at + 1]
    del args[at:at + 2]
verb, rest = (args + [""])[0], args[1:]
if verb == "offline":
    verb, rest = (rest + [""])[0], rest[1:]


def folder(kind, title=None):
    base = os.path.join(user, "savedata_party" if kind == "party" else "savedata", "1")
    found = sorted(glob.glob(os.path.join(glob.escape(base), "*", "SPRJ0005")))
    return found[0] if found else os.path.join(base, title or "CUSA03173", "SPRJ0005")


def hunter(kind, slot):
    path = os.path.join(folder(kind), "userdata%04d" % slot)
    if not os.path.exists(path):
        return None
    with open(path, encoding="utf-8") as f:
        return json.load(f)


party = [n for n in range(10) if os.path.exists(os.path.join(folder("party"), "userdata%04d" % n))]
if verb == "list":
    found = [(n, hunter("party", n)) for n in party]
    print(json.dumps([{"slot": n, "name": h["name"], "level": h.get("level", 1),
                       "replaces": (hunter("solo", n) or {}).get("name")} for n, h in found]))
elif verb == "copy":
    slot = int(rest[0])
    copied = hunter("party", slot)
    if copied is None:
        sys.exit(f"There is no party character in slot {slot + 1}.")
    title = os.path.basename(os.path.dirname(folder("party")))
    solo = folder("solo", title)
    backup = ""
    if os.path.isdir(solo):
        stamp, n = time.strftime("%Y%m%d-%H%M%S"), 1
        while os.path.exists(backup := os.path.join(user, "save_backups",
                                                     stamp + (f"-{n}" if n > 1 else "") + "-solo-before-party-copy")):
            n += 1
        shutil.copytree(solo, backup)
    os.makedirs(solo, exist_ok=True)
    copied.pop("party", None)
    with open(os.path.join(solo, "userdata%04d" % slot), "w", encoding="utf-8") as f:
        json.dump(copied, f)
    print(f"Copied {copied['name']} to single-player slot {slot + 1}." + (f" Backup: {backup}" if backup else ""))
elif verb == "check":
    bad = 0
    for n in party:
        try:
            print(f"slot {n + 1}: {hunter('party', n)['name']} ok")
        except (ValueError, KeyError) as e:
            bad += 1
            print(f"slot {n + 1}: unreadable ({e})")
    print(f"{len(party)} party saves, {bad} unreadable")
    sys.exit(1 if bad else 0)
else:
    sys.exit(f"unknown verb {verb!r}: offline list, offline copy <slot> or check")
