#!/usr/bin/env python3
"""Stand-in for the engine's map baker, engine/out/bb-map-bake.exe, run by MapPrep:
`bb-map-bake.exe <atlas>/maps <maps root>/baked <workers>`.

Bakes every area listed in <atlas>/maps/generated-assets.json into <baked>/<area>.map, printing
"MAP_AREA_READY <area>" as each is done, then writes <baked>/atlas2-index.json. Without the
generator's list it prints "MAP_BAKE_ERROR: <why>" and ends with code 1.
"""
import json
import os
import sys

maps, baked = sys.argv[1], sys.argv[2]
try:
    with open(os.path.join(maps, "generated-assets.json"), encoding="utf-8") as f:
        areas = json.load(f)["areas"]
except (OSError, ValueError, KeyError) as e:
    print(f"MAP_BAKE_ERROR: no generated maps in {maps} ({e})", flush=True)
    sys.exit(1)
os.makedirs(baked, exist_ok=True)
for area in areas:
    with open(os.path.join(baked, area["area"] + ".map"), "w", encoding="utf-8") as f:
        json.dump(area, f)
    print(f"MAP_AREA_READY {area['area']}", flush=True)
with open(os.path.join(baked, "atlas2-index.json"), "w", encoding="utf-8") as f:
    json.dump({"areas": [a["area"] for a in areas], "workers": int(sys.argv[3])}, f)
