#!/bin/bash
# Starts the updater on this machine, with stand-ins for what it needs from Windows and the vendor:
# - the download server: python3 -m http.server on 127.0.0.1, serving the stand-in installer zipped
#   under the same path as the ESPOnlineLink in src/App.config;
# - the Windows registry: Mono's own, placed with MONO_REGISTRY_PATH, holding the install folder
#   FOLDER (no entry when FOLDER is not given).
# Usage: bash stubs/start.sh [FOLDER]   (with NO_SETUP=1 the server has no setup zip: the download fails)
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-8765}

dotnet build src -c Release -v q -nologo >&2
dotnet build stubs -c Release -v q -nologo >&2

work=$(mktemp -d)
trap 'kill $server 2>/dev/null; rm -rf "$work"' EXIT

link=$(sed -n 's/.*key="ESPOnlineLink" value="\([^"]*\)".*/\1/p' src/App.config)
path=${link#*://*/}
mkdir -p "$work/www/$(dirname "$path")"
cp stubs/bin/Release/net48/ESPOnlineSetup.exe "$work/"
[ -n "$NO_SETUP" ] || (cd "$work" && python3 -m zipfile -c "www/$path" ESPOnlineSetup.exe)
python3 -m http.server "$PORT" --bind 127.0.0.1 --directory "$work/www" >/dev/null 2>&1 &
server=$!
until (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; do sleep 0.1; done

if [ -n "$1" ]; then
    key="$work/registry/LocalMachine/software/zaldetia/esponline/9.3"
    mkdir -p "$key"
    echo "<values><value name=\"ESPOnlineFolder\" type=\"string\">$(realpath -m "$1")</value></values>" > "$key/values.xml"
fi

sed -i "s#value=\"[a-z]*://[^/]*/#value=\"http://127.0.0.1:$PORT/#" src/bin/Release/net48/EspOnline.exe.config
MONO_REGISTRY_PATH="$work/registry" MONO_IOMAP=all mono src/bin/Release/net48/EspOnline.exe
