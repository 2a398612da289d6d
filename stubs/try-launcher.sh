#!/usr/bin/env bash
# Builds a game folder (main.exe and the launcher) and an update folder served by the stub update
# server, points DraveRo.json's FeedUrl at that server and starts the launcher under Mono.
# try-launcher.sh [GAME-FOLDER] [PORT]   (uses xvfb-run when there is no display)
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
game=$(realpath -m "${1:-/tmp/solrovik-game}"); port=${2:-8765}; updates="$game-updates"
dotnet build "$top/001_Solrovik/src/Solrovik" -nologo -v q
dotnet build "$top/stubs/Game" -nologo -v q
bin="$top/001_Solrovik/src/Solrovik/bin/Debug/net48"
mkdir -p "$game" "$updates/Data"
cp "$top/stubs/Game/bin/Debug/net48/main.exe" "$game/"
cp "$bin/Solrovik.exe" "$game/"
cp "$top/stubs/Game/bin/Debug/net48/main.exe" "$bin/Solrovik.exe" "$updates/"
[ -f "$updates/Data/sample.bin" ] || head -c 20000000 /dev/urandom > "$updates/Data/sample.bin"
echo "{\"FeedUrl\":\"http://127.0.0.1:$port/feed.json\"}" > "$game/DraveRo.json"
python3 "$top/stubs/update-server.py" "$updates" "$port" "$top/stubs/dev-release-key.pem" &
server=$!
trap 'kill $server' EXIT
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then mono "$game/Solrovik.exe"; else xvfb-run -a mono "$game/Solrovik.exe"; fi
