#!/usr/bin/env python3
"""Stand-in for the engine's starter, engine/out/bb-start.exe.

GameRunner.Start runs it as `bb-start.exe --game-dir <game folder>` in the engine folder, with the
environment GameEnvironment.Build gives. It writes what it was given (its process id, the game folder,
every BB_* variable) to the user folder's last_run.log, refuses a game folder without eboot.bin (exit 2),
lays the game's eboot beside itself as eboot.elf (what ShaderCacheShare.Merge waits for), then runs the
game, bb-probe.exe beside it, with its own arguments and environment. The game's lines go on to stdout
and to last_run.log, and "bb-probe exited with code N" closes the run with the game's code.
GameRunner.StopAsync stops it off Windows by SIGTERM to its children, i.e. the game; a SIGTERM to this
starter is passed on to the game the same way.
"""
import os
import shutil
import signal
import subprocess
import sys

here = os.path.dirname(os.path.abspath(__file__))
engine = os.path.dirname(here)
port = os.path.dirname(engine) if os.path.basename(engine) == "engine" else engine
args = sys.argv[1:]
game = args[args.index("--game-dir") + 1] if "--game-dir" in args else ""
# The user folder the launcher names, else the default one: <data folder>/user.
user = os.environ.get("BB_USER_DIR") or os.path.join(os.environ.get("BB_DATA_DIR") or port, "user")
os.makedirs(user, exist_ok=True)
log = open(os.path.join(user, "last_run.log"), "a", encoding="utf-8")


def say(line, err=False):
    print(line, file=sys.stderr if err else sys.stdout, flush=True)
    log.write(line + "\n")
    log.flush()


say(f"bb-start (pid {os.getpid()}): game folder {game}")
for key in sorted(k for k in os.environ if k.startswith("BB_")):
    log.write(f"env {key}={os.environ[key]}\n")
eboot = os.path.join(game, "eboot.bin")
if not os.path.isfile(eboot):
    say(f"ERROR: no eboot.bin in {game or 'the game folder'}", err=True)
    sys.exit(2)
shutil.copyfile(eboot, os.path.join(here, "eboot.elf"))

probe = subprocess.Popen([os.path.join(here, "bb-probe.exe")] + args, stdout=subprocess.PIPE,
                         stderr=subprocess.STDOUT, text=True, encoding="utf-8")
signal.signal(signal.SIGTERM, lambda *_: probe.terminate())
say(f"started bb-probe (pid {probe.pid})")
for line in probe.stdout:
    say(line.rstrip("\n"))
code = probe.wait()
say(f"bb-probe exited with code {code}")
sys.exit(code if code >= 0 else 128 - code)
