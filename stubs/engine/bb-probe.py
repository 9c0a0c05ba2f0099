#!/usr/bin/env python3
"""Stand-in for the engine's game process, engine/out/bb-probe.exe, which bb-start.exe runs.

It plays the first hunter of the single-player save in the user folder (JSON, as the save editor
stand-in keeps it) and prints, a tenth of a second apart, the lines the launcher reads: "Loading:",
"Game status: map .., boss .., level .., echoes .., insight .." (LiveGame), "Frame stats: .. FPS, worst
frame .. ms" when BB_FRAME_STATS is on and "Memory: game .. MiB in RAM (..)" (SessionStats). On its
third tick it earns the lowest trophy id not yet in the user folder's trophies.log: it appends
"<id> <unix seconds>" there and prints "Runtime: trophy <id> unlocked" (TrophyTracker). It keeps the
party hashes in party_mods.txt and party_patch_hash.txt beside itself ("hash <sha256>", PartyHashes)
and the shader cache in <port>/user/cache (ShaderCacheShare). It ends with code 0 on SIGTERM.
With --party-hashes it only prints "party-hashes mods <hash|none> patches <hash|none>" and ends.
The mods and patches folders come from BB_MODS_DIR and BB_PATCHES_DIR.
As a guest (BB_PARTY "join") with an "<address>:<port>" code it asks the host there to join: one JSON line
{"name", "password", "mods"} out, one {"name", "joined", "mods", "detail"} back. It writes what the host
answered as the party link's status, party_status.json in the user folder (SeamlessSession.Status), and the
mods label of a refusal as party_host_mods.txt.
"""
import glob
import hashlib
import json
import os
import resource
import signal
import socket
import sys
import time

here = os.path.dirname(os.path.abspath(__file__))
engine = os.path.dirname(here)
port = os.path.dirname(engine) if os.path.basename(engine) == "engine" else engine
args = sys.argv[1:]
game = args[args.index("--game-dir") + 1] if "--game-dir" in args else ""
user = os.environ.get("BB_USER_DIR") or os.path.join(os.environ.get("BB_DATA_DIR") or port, "user")


def tree_hash(folder, names):
    """sha256 over the files of a folder (their names too when asked), or "none" without one."""
    if not folder or not os.path.isdir(folder):
        return "none"
    h = hashlib.sha256()
    for root, _, files in sorted(os.walk(folder)):
        for name in sorted(files):
            path = os.path.join(root, name)
            if names:
                h.update(os.path.relpath(path, folder).encode())
            with open(path, "rb") as f:
                h.update(f.read())
    return h.hexdigest()


mods = tree_hash(os.environ.get("BB_MODS_DIR"), True)
patches = tree_hash(os.environ.get("BB_PATCHES_DIR"), False)
if "--party-hashes" in args:
    print(f"party-hashes mods {mods} patches {patches}")
    sys.exit(0)
for name, value in (("party_mods.txt", mods), ("party_patch_hash.txt", patches)):
    with open(os.path.join(here, name), "w") as f:
        f.write(f"hash {value}\n")

code = os.environ.get("BB_PARTY_CODE", "")
if os.environ.get("BB_PARTY") == "join" and ":" in code:
    address, _, party_port = code.rpartition(":")
    me = os.environ.get("BB_PARTY_NAME", "")
    try:
        with socket.create_connection((address, int(party_port)), timeout=5) as link:
            link.sendall((json.dumps({"name": me, "password": os.environ.get("BB_PARTY_PASSWORD", ""), "mods": mods}) + "\n").encode())
            answer = json.loads(link.makefile(encoding="utf-8").readline())
        joined, label = answer.get("joined") is True, answer.get("mods", "")
        status = {"role": "guest", "state": "joined" if joined else "refused",
                  "detail": "" if joined else f"{answer.get('detail', '')} (the host's mods: {label})",
                  "members": [{"name": answer.get("name"), "local": False}, {"name": me, "local": True}]}
        if not joined and label:
            with open(os.path.join(user, "party_host_mods.txt"), "w") as f:
                f.write(label + "\n")
    except (OSError, ValueError) as e:
        status = {"role": "guest", "state": "failed", "detail": f"could not reach the host: {e}"}
    # Written beside and moved into place, so the launcher never reads half of it.
    with open(os.path.join(user, "party_status.json.new"), "w") as f:
        json.dump(status, f)
    os.replace(os.path.join(user, "party_status.json.new"), os.path.join(user, "party_status.json"))

stopped = False


def stop(*_):
    global stopped
    stopped = True


signal.signal(signal.SIGTERM, stop)

# The shader cache: the card's profile, and one pipeline a shader file of the game.
gpu = os.environ.get("BB_GPU_ID", "0")
cache = os.path.join(port, "user", "cache", "CUSA03173")
os.makedirs(cache, exist_ok=True)
with open(os.path.join(cache, "profile.bin"), "w") as f:
    f.write(f"gpu {gpu}\n")
with open(os.path.join(port, "user", "cache", "engine.txt"), "w") as f:
    f.write(f"bb-probe stand-in, gpu {gpu}\n")
for shader in glob.glob(os.path.join(glob.escape(game), "dvdroot_ps4", "shader", "*")):
    key = hashlib.sha1(os.path.basename(shader).encode()).hexdigest()[:16]
    with open(os.path.join(cache, key + ".key"), "w") as f:
        f.write(os.path.basename(shader) + "\n")

saves = sorted(glob.glob(os.path.join(glob.escape(user), "savedata", "1", "*", "SPRJ0005", "userdata0000")))
hunter = json.load(open(saves[0], encoding="utf-8")) if saves else {}
level, echoes, insight = hunter.get("level", 1), hunter.get("echoes", 0), hunter.get("insight", 0)
area = int(hunter.get("map", "15000000"), 16)
frame_stats = os.environ.get("BB_FRAME_STATS", "0") not in ("", "0")

print("Loading: begins", flush=True)
time.sleep(0.1)
print("Loading: 0.1 s", flush=True)
print("Loading: the first in-game frame", flush=True)
tick = 0
while not stopped:
    tick += 1
    echoes += level
    print(f"Game status: map {area:08x}, boss -1, level {level}, echoes {echoes}, insight {insight}", flush=True)
    if frame_stats:
        fps = 60 - tick % 3
        print(f"Frame stats: {fps:.1f} FPS, worst frame {1000 / fps + tick % 5:.1f} ms", flush=True)
    ram = resource.getrusage(resource.RUSAGE_SELF).ru_maxrss // 1024
    free, total = [os.sysconf(n) * os.sysconf("SC_PAGE_SIZE") >> 20 for n in ("SC_AVPHYS_PAGES", "SC_PHYS_PAGES")]
    print(f"Memory: game {ram} MiB in RAM ({ram * 2} MiB committed, peak {ram} MiB); "
          f"PC {free} of {total} MiB free, {free} MiB commit left", flush=True)
    if tick == 3:
        log = os.path.join(user, "trophies.log")
        held = {line.split()[0] for line in open(log) if line.strip()} if os.path.exists(log) else set()
        trophy = next((i for i in range(1, 40) if str(i) not in held), None)
        if trophy:
            os.makedirs(user, exist_ok=True)
            with open(log, "a") as f:
                f.write(f"{trophy} {int(time.time())}\n")
            print(f"Runtime: trophy {trophy} unlocked", flush=True)
    time.sleep(0.1)
print("Game: asked to close, closing", flush=True)
