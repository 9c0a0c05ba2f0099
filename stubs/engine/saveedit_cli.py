#!/usr/bin/env python3
"""Stand-in for the engine's save editor, saveedit_cli.py in the seamless scripts folder.

SaveEditor.Worker runs `python saveedit_cli.py worker --user <user folder> --kind solo --game <game>
--mods <mods> --mods-config <file> --allow-running` and writes one JSON request a line,
{"command", "kind", "slot", "backup", "edit"}; each gets one line back: {"result": ...}, or
{"type": "EditConflict" | <error>, "message": ...}. Commands: slots, show, apply, backups, restore,
catalog, effects, gem_preview, gem_icons. It ends when its input closes.
A save here is JSON, one hunter a file: <user>/savedata/1/<title>/SPRJ0005/userdata0000..0009 for
"solo", under savedata_party for "party". Before each write the kind's folder is copied to
<user>/save_backups/<yyyyMMdd-HHmmss>-<kind>-<reason>.
"""
import glob
import hashlib
import json
import os
import shutil
import sys
import time

args = sys.argv[1:]
USER = args[args.index("--user") + 1] if "--user" in args else "."
STATS = ["vigor", "endurance", "strength", "skill", "bloodtinge", "arcane"]
KINDS = {0: "weapon", 1: "armor", 2: "gem", 4: "goods", 8: "gem"}
# What the add dialog can pick from: (category, number, name, shape).
CATALOG = [(0, 1000000, "Saw Cleaver", 0), (0, 3000000, "Hunter Axe", 0), (1, 100000, "Hunter Garb", 0),
           (2, 1, "Radial Blood Gem", 1), (2, 2, "Triangle Blood Gem", 2), (4, 1000, "Blood Vial", 0),
           (4, 900, "Quicksilver Bullets", 0), (8, 1100, "Clawmark", 2), (8, 1200, "Beast", 2)]
EFFECTS = {1: "Physical ATK UP +10%", 2: "Blunt ATK UP +8%", 3: "Fire ATK UP +9%", 4: "HP recovery on attack",
           -1: "Stamina cost +5%"}


class Conflict(Exception):
    pass


def folder(kind):
    base = os.path.join(USER, "savedata_party" if kind == "party" else "savedata", "1")
    found = sorted(glob.glob(os.path.join(glob.escape(base), "*", "SPRJ0005")))
    return found[0] if found else os.path.join(base, "CUSA03173", "SPRJ0005")


def path(kind, slot):
    return os.path.join(folder(kind), "userdata%04d" % slot)


def load(kind, slot):
    with open(path(kind, slot), encoding="utf-8") as f:
        return json.load(f)


def revision(kind, slot):
    with open(path(kind, slot), "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def backup(kind, reason):
    stamp, n = time.strftime("%Y%m%d-%H%M%S"), 1
    while os.path.exists(dest := os.path.join(USER, "save_backups", stamp + (f"-{n}" if n > 1 else "") + f"-{kind}-{reason}")):
        n += 1
    shutil.copytree(folder(kind), dest)
    return dest


def character(s):
    return {"name": s.get("name", ""), "stats": {k: s.get("stats", {}).get(k, 10) for k in STATS},
            "level": s.get("level", 1), "echoes": s.get("echoes", 0), "insight": s.get("insight", 0),
            "ng_cycle": s.get("ng_cycle", 0)}


def items(s):
    return [dict({"section": 0, "slot": i, "kind": "goods", "name": "", "count": 1, "hand": "", "locked": False}, **it)
            for i, it in enumerate(s.get("items", []))]


def show(r):
    s = load(r["kind"], r["slot"])
    held = items(s)
    keys = [it["name"] for it in held if it["section"] in (1, 2)]
    return {"revision": revision(r["kind"], r["slot"]), "character": character(s), "items": held,
            "flags": s.get("flags", []), "moon": s.get("moon"),
            "findings": {"phantom": r["kind"] == "solo" and "party" in s,
                         "duplicate_keys": sorted({k for k in keys if keys.count(k) > 1}), "world_empty": not held}}


def apply(r):
    kind, slot, edit = r["kind"], r["slot"], r["edit"]
    if edit.get("snapshot") != revision(kind, slot):
        raise Conflict("the save changed since it was shown")
    s = load(kind, slot)
    made = backup(kind, "before-edit")
    for key in ("name", "echoes", "insight", "ng_cycle", "moon"):
        if edit.get(key) is not None:
            s[key] = edit[key]
    if edit.get("stats"):
        # The level follows the stats: one level a point.
        s["level"] = character(s)["level"] + sum(edit["stats"].values()) - sum(character(s)["stats"].values())
        s["stats"] = edit["stats"]
    held = items(s)
    for change in edit.get("items") or []:
        for it in held:
            if (it["section"], it["slot"]) == (change["section"], change["slot"]):
                it.update({k: change[k] for k in ("count", "level", "remove") if k in change})
    for add in edit.get("add") or []:
        name = next((c[2] for c in CATALOG if c[:2] == (add["kind"], add["number"])), "")
        held.append({"kind": KINDS[add["kind"]], "number": add["number"], "name": name, "count": add.get("count") or 1})
    handles = [it["gem"]["handle"] for it in held if it.get("gem")] + [0]
    for gem in edit.get("gems") or []:
        for it in held:
            if it.get("gem") and it["gem"]["handle"] == gem["gen"]:
                it["gem"]["effects"] = [{"id": e, "text": EFFECTS.get(e, "")} for e in gem["effects"]]
    for handle in edit.get("copy_gems") or []:
        source = next(it for it in held if it.get("gem") and it["gem"]["handle"] == handle)
        handles.append(max(handles) + 1)
        held.append(dict(source, gem=dict(source["gem"], handle=handles[-1], socketed_in=None)))
    for gem in edit.get("add_gems") or []:
        effects = gem.get("effects") or [gem.get("effect")]
        handles.append(max(handles) + 1)
        held.append({"kind": "gem", "name": gem_preview({"edit": gem})["name"], "gem": {
            "handle": handles[-1], "type": gem["type"], "shape": gem.get("shape", 2), "cursed": False,
            "effects": [{"id": e, "text": EFFECTS.get(e, "")} for e in effects]}})
    s["items"] = [{k: v for k, v in it.items() if k != "slot"} for it in held if not it.get("remove")]
    for flag in edit.get("flags") or []:
        for f in s.get("flags", []):
            if f["id"] == flag["id"]:
                f["on"] = flag["set"]
    with open(path(kind, slot), "w", encoding="utf-8") as f:
        json.dump(s, f)
    return {"backup": made}


def backups(r):
    mark = f"-{r['kind']}-"
    root = os.path.join(USER, "save_backups")
    # Newest first: by the stamp, then by the "-N" a second backup within its second gets.
    names = sorted((n for n in os.listdir(root) if mark in n), key=lambda n: (n[:15], len(n.split(mark)[0]), n),
                   reverse=True) if os.path.isdir(root) else []
    return [{"name": n, "path": os.path.join(root, n), "reason": n.split(mark, 1)[1]} for n in names]


def restore(r):
    source = os.path.join(USER, "save_backups", os.path.basename(r["backup"]))
    if not os.path.isdir(source):
        raise FileNotFoundError(r["backup"])
    made = backup(r["kind"], "before-restore")
    shutil.rmtree(folder(r["kind"]))
    shutil.copytree(source, folder(r["kind"]))
    return {"backup": made}


def slots(r):
    found = []
    for n in range(10):
        if os.path.exists(path(r["kind"], n)):
            try:
                found.append(dict(slot=n, **{k: character(load(r["kind"], n))[k] for k in ("name", "level", "echoes")}))
            except (OSError, ValueError, AttributeError):
                # A file there that is not a save: listed as unreadable, the others still open.
                found.append({"slot": n, "name": "(unreadable)", "level": 0, "echoes": 0})
    return found


def gem_preview(r):
    edit = r["edit"]
    effects = edit.get("effects") or []
    shape = next((c[2] for c in CATALOG if c[0] == 2 and c[3] == edit.get("shape")), "Blood Gem")
    return {"name": shape + (f" ({EFFECTS.get(effects[0], '?')})" if effects else ""), "icon": "",
            "cursed": any(e < 0 for e in effects)}


COMMANDS = {
    "slots": slots, "show": show, "apply": apply, "backups": backups, "restore": restore, "gem_preview": gem_preview,
    "catalog": lambda r: [{"category": c, "number": n, "name": name, "icon": "", "shape": shape}
                          for c, n, name, shape in CATALOG
                          if c == r["edit"]["category"] and r["edit"]["text"].lower() in name.lower()],
    "effects": lambda r: [{"id": i, "text": t} for i, t in EFFECTS.items()],
    "gem_icons": lambda r: None,
}

if "worker" in args:
    for line in sys.stdin:
        request = json.loads(line)
        try:
            reply = {"result": COMMANDS[request["command"]](request)}
        except Conflict as e:
            reply = {"type": "EditConflict", "message": str(e)}
        except Exception as e:
            reply = {"type": type(e).__name__, "message": str(e)}
        print(json.dumps(reply), flush=True)
