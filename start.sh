#!/usr/bin/env bash
# Starts the site stand-in (stubs/site) on 127.0.0.1 and then GalmeZo pointed at it, with its
# settings, data (player.log, web view storage) and caches in .run/ instead of the user's folders.
# Arguments go to the program.
set -euo pipefail
cd "$(dirname "$0")"
PORT=${PORT:-5080}
SITE=http://127.0.0.1:$PORT
export XDG_CONFIG_HOME=$PWD/.run/config XDG_DATA_HOME=$PWD/.run/data XDG_CACHE_HOME=$PWD/.run/cache
mkdir -p .run
dotnet build -v q -nologo stubs/site/Site.csproj >/dev/null
dotnet build -v q -nologo src/GalmeZo.csproj >/dev/null
dotnet stubs/site/bin/Debug/net10.0/Site.dll --urls "$SITE" > .run/site.log 2>&1 &
SITE_PID=$!
trap 'kill $SITE_PID 2>/dev/null' EXIT
for _ in $(seq 50); do curl -fs "$SITE/api/nav" >/dev/null && break; sleep 0.2; done
mkdir -p "$XDG_CONFIG_HOME/IxneTia"
python3 - "$XDG_CONFIG_HOME/IxneTia/settings.json" "$SITE" <<'PY'
import json, os, sys
path, site = sys.argv[1], sys.argv[2]
s = json.load(open(path)) if os.path.exists(path) else {}
s.update(BaseUrl=site + "/", SuggestUrl=site + "/suggest")
json.dump(s, open(path, "w"), ensure_ascii=False, indent=2)
PY
dotnet src/bin/Debug/net10.0/GalmeZo.dll "$@"
