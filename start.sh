#!/bin/bash
# Starts OBSTrackDesktop under Mono with its stand-ins (README): the OBS Track server on 127.0.0.1,
# the media session file and the browser. Build first; needs an X display with a system tray.
# The tray menu is shown in this terminal: type an item's id and Enter.
set -e
cd "$(dirname "$0")"
port=${OBSTRACK_PORT:-8787}
[ -d stubs/node_modules ] || npm ci --prefix stubs --no-audit --no-fund

node stubs/server.js "$port" > "${TMPDIR:-/tmp}/obstrack-server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
until curl -s -o /dev/null "http://127.0.0.1:$port/desktop"; do kill -0 $server 2>/dev/null || exit 1; sleep 0.2; done

# settings.json: Server and the BGM socket point at the stand-in, the other keys are kept.
settings="${XDG_CONFIG_HOME:-$HOME/.config}/OBSTrackDesktop/settings.json"
mkdir -p "$(dirname "$settings")"
node -e '
const fs = require("fs"), [file, port] = process.argv.slice(1);
const s = fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, "utf8")) : {};
s.Server = `http://127.0.0.1:${port}`;
s.BgmEndpoint = `ws://127.0.0.1:${port}/socket.io/?EIO=4&transport=websocket`;
fs.writeFileSync(file, JSON.stringify(s, null, 2));' "$settings" "$port"

if [ -z "$OBSTRACK_MEDIA" ]; then
  media="${TMPDIR:-/tmp}/obstrack-media"
  mkdir -p "$media"
  cp -n stubs/media.json stubs/cover.png "$media/"
  export OBSTRACK_MEDIA="$media/media.json"
fi
export BROWSER="$PWD/stubs/browser"
echo "OBS Track stand-in: http://127.0.0.1:$port (log: ${TMPDIR:-/tmp}/obstrack-server.log); media file: $OBSTRACK_MEDIA"
mono src/bin/Debug/net48/OBSTrackDesktop.exe
