#!/usr/bin/env python3
"""Stand-in for the world randomizer, randomizer/source/randomizer.py, run by Randomizer with the
bundled Python (`python -I -B -X utf8 randomizer.py ...`).

  build-id     prints the generator's build id: the sha256 of this file.
  generate --game <game> --code <world code> --out <mods folder> [--update <folder>] [--base-label <text>]
           [--mods <mod folder>...]
      reads the seed, switches and fields from the world code (exit 3 for a newer schema, 4 for a bad code),
      shuffles enemies at the code's enemy chance among the models its exclude and include-only lists
      leave, and the bosses, treasure, shops, drops and starting weapons the code switches on, from that
      seed; prints "progress <step> <done> <total>"; writes the world folder
      "Randomizer <12 hex of the code's sha256> <8 hex of the input hash>" with its maps under dvdroot_ps4,
      randomizer_manifest.json (with the lobby_label a host gives) and randomizer_spoiler.json (its
      "readable" section), staged as "<name>.tmp"; ends with
      "wrote <folder>". Exit 5 when the folder is in use, 1 with an error line when the game has no eboot.bin.
"""
import hashlib
import json
import os
import random
import shutil
import sys

ALPHABET = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"
AREAS = {"m24_01_00_00": "Central Yharnam", "m24_00_00_00": "Cathedral Ward", "m22_00_00_00": "Hemwick Charnel Lane",
         "m23_00_00_00": "Old Yharnam", "m27_00_00_00": "Forbidden Woods"}
BOSSES = {"m24_01_00_00": "Father Gascoigne", "m24_00_00_00": "Vicar Amelia", "m22_00_00_00": "The Witch of Hemwick",
          "m23_00_00_00": "Blood-starved Beast", "m27_00_00_00": "Shadow of Yharnam"}
# Model codes as EnemyCatalog has them, which the enemy picker's lists name.
MODELS = {"c2600": "Huntsman", "c1000": "Wolf Beast", "c2700": "Church Servant", "c2020": "Snatcher"}
ITEMS = ["Blood Vial", "Quicksilver Bullets", "Madman's Knowledge", "Blood Stone Shard", "Coldblood Dew"]
WEAPONS = ["Saw Cleaver", "Hunter Axe", "Threaded Cane", "Hunter Pistol", "Hunter Blunderbuss"]


def die(code, message):
    print(message, file=sys.stderr)
    sys.exit(code)


def varint(data, at):
    value, shift = 0, 0
    while True:
        if at >= len(data):
            die(4, "the world code is cut short")
        value |= (data[at] & 0x7F) << shift
        at, shift = at + 1, shift + 7
        if data[at - 1] < 0x80:
            return at, value


def crc10(data):
    crc = 0xFFFF
    for x in data:
        crc ^= x << 8
        for _ in range(8):
            crc = ((crc << 1) ^ 0x1021 if crc & 0x8000 else crc << 1) & 0xFFFF
    return crc & 0x3FF


def decode(code):
    """The seed, the core switches and the fields of a world code, as WorldCode writes them: {id: value or list}."""
    tag, _, text = code.strip().upper().partition("-")
    if len(tag) < 2 or tag[0] != "R" or not tag[1:].isdigit():
        die(4, "not a world code")
    if int(tag[1:]) != 2:
        die(3 if int(tag[1:]) > 2 else 4, f"world code schema {tag}")
    text = text.replace("-", "").replace("O", "0").replace("I", "1").replace("L", "1")
    if len(text) < 3 or any(c not in ALPHABET for c in text):
        die(4, "not a world code")
    size = (len(text) - 2) * 5 // 8
    bits = "".join(format(ALPHABET.index(c), "05b") for c in text[:-2])[:size * 8]
    data = int(bits, 2).to_bytes(size, "big")
    at, length = varint(data, 0)
    if at + length > size or length < 5 or crc10(data[:at + length]) != ALPHABET.index(text[-2]) << 5 | ALPHABET.index(text[-1]):
        die(4, "the world code's check does not match")
    data, seed, fields = data[:at + length], int.from_bytes(data[at:at + 4], "big"), {}
    at, core = varint(data, at + 4)
    while at < len(data):
        at, key = varint(data, at)
        at, n = varint(data, at)
        # area_chance (2) holds pairs, exclude (3) and include_only (51) lists, the rest one number each.
        fields[key] = [] if key in (2, 3, 51) else n
        for _ in range(2 * n if key == 2 else n if key in (3, 51) else 0):
            at, value = varint(data, at)
            fields[key].append(value)
    return seed, core, fields


def tree_hash(folder):
    """sha256 over the names and sizes of a folder's files."""
    h = hashlib.sha256()
    for root, _, files in sorted(os.walk(folder)):
        for name in sorted(files):
            path = os.path.join(root, name)
            h.update(f"{os.path.relpath(path, folder)}|{os.path.getsize(path)}\n".encode())
    return h.hexdigest()


def option(name, many=False):
    if name not in args:
        return [] if many else None
    at = args.index(name) + 1
    return args[at:] if many else args[at]


args = sys.argv[1:]
with open(__file__, "rb") as f:
    build = hashlib.sha256(f.read()).hexdigest()
if args[:1] == ["build-id"]:
    print(build)
    sys.exit(0)
if args[:1] != ["generate"]:
    die(2, "usage: randomizer.py build-id | generate --game .. --code .. --out ..")
game, code, out, label = option("--game"), option("--code"), option("--out"), option("--base-label")
mods = option("--mods", many=True)
seed, core, fields = decode(code)
if not os.path.isfile(os.path.join(game, "eboot.bin")):
    die(1, f"ERROR: no eboot.bin in {game}")

print("progress read 0 2", flush=True)
game_input = tree_hash(game)
mod_inputs = [{"name": os.path.basename(m), "hash": tree_hash(m)} for m in mods]
inputs = [code, build, game_input] + [m["hash"] for m in mod_inputs] + [option("--update") or ""]
input_hash = hashlib.sha256("\n".join(inputs).encode()).hexdigest()
print("progress read 2 2", flush=True)

rng = random.Random(seed)
print("progress plan 1 1", flush=True)
enemies, chance, only = {}, (core >> 11 & 31) * 5, fields.get(51)
pool = [m for m in sorted(MODELS) if int(m[1:]) not in fields.get(3, []) and (not only or int(m[1:]) in only)]
for n, stem in enumerate(AREAS):
    was = rng.choice(sorted(MODELS))
    now = [m for m in pool if m != was]
    # Each of the area's enemies is swapped at the code's enemy chance.
    count = sum(rng.randrange(100) < chance for _ in range(rng.randint(1, 6)))
    enemies[stem] = [[was, rng.choice(now), count]] if now and count else []
    print(f"progress maps {n + 1} {len(AREAS)}", flush=True)


def switched(bit):
    return core >> bit & 1


drawn = rng.sample(list(BOSSES.values()), len(BOSSES))
readable = {"areas": AREAS, "models": MODELS, "enemies": enemies,
            "bosses": [[s, b, drawn[i]] for i, (s, b) in enumerate(BOSSES.items())] if switched(0) else [],
            "treasure": [[s, rng.choice(ITEMS), rng.choice(ITEMS)] for s in AREAS] if switched(1) else [],
            "shops": [[n, rng.choice(ITEMS), rng.choice(ITEMS)] for n in (1, 2)] if switched(2) else [],
            "drops": [[[m], rng.choice(ITEMS), rng.choice(ITEMS)] for m in MODELS] if switched(3) else [],
            "starters": [[w, rng.choice(WEAPONS)] for w in WEAPONS[:2]] if switched(5) else []}
for step in ("effects", "items", "text"):
    print(f"progress {step} 1 1", flush=True)

name = f"Randomizer {hashlib.sha256(code.encode('ascii')).hexdigest()[:12]} {input_hash[:8]}"
final, stage = os.path.join(out, name), os.path.join(out, name + ".tmp")
shutil.rmtree(stage, ignore_errors=True)
os.makedirs(stage)
hashes = [game_input] + [m["hash"] for m in mod_inputs]
lobby = ("" if label is None else label + "+") + f"rando2:{code.lower()}+w:{input_hash[:8]}+g:{build[:8]}"
if len(lobby) + 3 + 8 * len(hashes) <= 255:
    lobby += "+i:" + "".join(h[:8] for h in hashes)
manifest = {"code": code, "generator": 2, "generator_build": build, "input_hash": input_hash,
            "mods": [m["name"] for m in mod_inputs], "base_label": label, "game_input": game_input,
            "mod_inputs": mod_inputs, "lobby_label": lobby}
for file, content in (("randomizer_manifest.json", manifest), ("randomizer_spoiler.json", {"seed": seed, "readable": readable})):
    with open(os.path.join(stage, file), "w", encoding="utf-8") as f:
        json.dump(content, f, indent=1)
# The world's maps, naming the models placed in each as the game's maps do: in UTF-16.
os.makedirs(os.path.join(stage, "dvdroot_ps4", "map", "MapStudio"))
for stem, rows in enemies.items():
    with open(os.path.join(stage, "dvdroot_ps4", "map", "MapStudio", stem + ".msb.dcx"), "wb") as f:
        f.write("".join(f"{was} {now} {count}\n" for was, now, count in rows).encode("utf-16-le"))
try:
    if os.path.exists(final):
        shutil.rmtree(final)
    os.rename(stage, final)
except OSError as e:
    die(5, f"the world folder is in use: {e}")
print("progress write 1 1", flush=True)
print(f"wrote {final}", flush=True)
