#!/bin/sh
# Starts the tray on base folder DIR, first starting the agent stand-in there through its scheduled
# task (stubs/schtasks.exe) unless one already keeps DIR/control/state.json fresh.
# Usage: ./start.sh DIR [PORT]   (PORT: the agent's pairing page on 127.0.0.1, default 8765)
here=$(cd "$(dirname "$0")" && pwd)
export AGENT_BASE="$(realpath -m "${1:?usage: ./start.sh DIR [PORT]}")" AGENT_PORT="${2:-8765}" PATH="$here/stubs:$PATH"
if [ -z "$(find "$AGENT_BASE/control/state.json" -newermt '-3 seconds' 2>/dev/null)" ]; then
    schtasks.exe /Run /TN "ValleVan Agent"
fi
exec mono "$here/src/bin/Debug/net48/Tray.exe" /base "$AGENT_BASE"
