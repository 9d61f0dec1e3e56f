#!/usr/bin/env bash
# Starts the HUD on this machine with the stand-ins it needs: the model service (stubs/model, named in
# CODEX_HOME/config.toml), the relay server (stubs/relay, on the port Assets/server.json names) and the desktop's
# codex-app-tools (stubs/app-tools, keeping the desktop's chats in DIR/desktop.json). Usage: stubs/start-hud.sh [DIR]
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
dir="$(mkdir -p "${1:-$HOME/codex-hud-data}" && cd "${1:-$HOME/codex-hud-data}" && pwd)"
export CODEX_HOME="$dir/codex-home" PATH="$root/node_modules/.bin:$PATH"
tools="$CODEX_HOME/plugins/cache/openai-bundled/codex-app-tools/stub"
mkdir -p "$tools" && cp "$root/stubs/app-tools/server.mjs" "$tools/server.mjs"
export CODEX_APP_TOOLS_PIPE_PATH="${CODEX_APP_TOOLS_PIPE_PATH:-$dir/desktop.json}" CODEX_THREAD_ID="${CODEX_THREAD_ID:-chat-sample}"
node "$root/stubs/model/server.mjs" --codex-home "$CODEX_HOME" > "$dir/model.log" &
relay_port="$(sed -n 's#.*127\.0\.0\.1:\([0-9]*\).*#\1#p' "$root/CodexHud.Native/Assets/server.json")"
node "$root/stubs/relay/server.mjs" "$relay_port" > "$dir/relay.log" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
while [ ! -s "$CODEX_HOME/config.toml" ]; do sleep 0.2; done
cd "$dir" && xvfb-run -a -s "-screen 0 1280x800x24" mono "$root/CodexHud.Native/bin/Debug/net48/CodexHud.Native.exe" --user-data-dir "$dir"
