#!/bin/sh
# Stand-in for the engine's bundled Python (engine/tools/python/python.exe): runs this machine's python3
# with the same arguments.
exec python3 "$@"
