#!/usr/bin/env python3
"""Stand-in for the engine's shader lab, engine/out/bb-shader-lab.exe, run by ShaderCacheShare.

  --export-catalog <cache folder> <catalog folder>
      copies the cache's pipelines (its .key files) into the catalog folder with files.txt, which
      names the card (the cache's profile.bin) and each pipeline; prints "Shader catalog: N pipelines".
  --seed-cache <catalog folder> <cache folder> <game folder> <eboot.elf>
      adds the catalog's pipelines the cache lacks; exit code 5 when the catalog names another card
      than the cache's profile.bin. Prints "Shader catalog: N pipelines added".
"""
import glob
import os
import shutil
import sys


def keys(folder):
    return sorted(os.path.basename(k) for k in glob.glob(os.path.join(glob.escape(folder), "*.key")))


def card(folder):
    with open(os.path.join(folder, "profile.bin"), encoding="utf-8") as f:
        return f.read().strip()


verb = sys.argv[1]
if verb == "--export-catalog":
    cache, catalog = sys.argv[2], sys.argv[3]
    os.makedirs(catalog, exist_ok=True)
    for key in keys(cache):
        shutil.copyfile(os.path.join(cache, key), os.path.join(catalog, key))
    with open(os.path.join(catalog, "files.txt"), "w", encoding="utf-8") as f:
        f.write("\n".join([card(cache)] + keys(cache)) + "\n")
    print(f"Shader catalog: {len(keys(cache))} pipelines")
    sys.exit(0 if keys(cache) else 1)
if verb == "--seed-cache":
    catalog, cache = sys.argv[2], sys.argv[3]
    with open(os.path.join(catalog, "files.txt"), encoding="utf-8") as f:
        made_on = f.readline().strip()
    if made_on != card(cache):
        print(f"Shader catalog: made on {made_on}, this cache is {card(cache)}")
        sys.exit(5)
    added = [k for k in keys(catalog) if k not in keys(cache)]
    for key in added:
        shutil.copyfile(os.path.join(catalog, key), os.path.join(cache, key))
    print(f"Shader catalog: {len(added)} pipelines added")
    sys.exit(0)
print(f"Shader catalog: unknown request {verb}")
sys.exit(2)
