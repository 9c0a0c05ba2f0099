#!/usr/bin/env python3
"""Stand-in for the map generator, map-generator/generate_atlas_lite.exe, run by MapPrep:
`generate_atlas_lite.exe --game-dir <game or prepared input> --output-dir <maps root>/atlas`, with
ATLAS_WORKERS in its environment.

Reads the game's map areas (the maps under dvdroot_ps4/map/MapStudio, <area>.msb.dcx), prints a JSON line
{"stage": "read" | "areas", "progress": <percent>} as it goes, writes them to
<atlas>/maps/generated-assets.json through the staging folder <atlas>/.generation-staging, and on
failure prints {"stage": "error", "message": ...} and ends with code 1.
"""
import json
import os
import re
import sys

args = sys.argv[1:]
game, atlas = args[args.index("--game-dir") + 1], args[args.index("--output-dir") + 1]
maps = os.path.join(game, "dvdroot_ps4", "map", "MapStudio")
areas = sorted(n[:-8] for n in os.listdir(maps) if re.fullmatch(r"m\d\d_\d\d_\d\d_\d\d\.msb\.dcx", n)) if os.path.isdir(maps) else []
if not areas:
    print(json.dumps({"stage": "error", "message": f"no map areas in {maps}"}), flush=True)
    sys.exit(1)
print(json.dumps({"stage": "read", "progress": 10}), flush=True)
stage = os.path.join(atlas, ".generation-staging", "maps")
os.makedirs(stage, exist_ok=True)
assets = []
for n, area in enumerate(areas, 1):
    assets.append({"area": area, "bytes": os.path.getsize(os.path.join(maps, area + ".msb.dcx"))})
    print(json.dumps({"stage": "areas", "progress": 10 + 90 * n // len(areas)}), flush=True)
with open(os.path.join(stage, "generated-assets.json"), "w", encoding="utf-8") as f:
    json.dump({"workers": int(os.environ.get("ATLAS_WORKERS", "1")), "areas": assets}, f)
os.replace(stage, os.path.join(atlas, "maps"))
