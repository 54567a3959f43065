#!/bin/bash
# End-to-end tests: runs the updater through stubs/start.sh against the local stand-ins.
cd "$(dirname "$0")/.."
passed=0 failed=0
check() { # NAME CONDITION...
    local name=$1; shift
    if "$@"; then passed=$((passed + 1)); echo "ok: $name"
    else failed=$((failed + 1)); echo "FAIL: $name"; echo "$out"; fi
}
has() { [[ $out == *"$1"* ]]; }

tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
folder=$tmp/ESPOnline
setup=stubs/bin/Release/net48/ESPOnlineSetup.exe

out=$(bash stubs/start.sh "$folder" < <(sleep 60 2>/dev/null) 2>&1)
check "update: progress reaches 100%" has "ESPOnline updated...100%"
check "update: the setup starts" has "ESPOnline setup started"
check "update: the setup exe is extracted into the new folder" cmp -s "$folder/ESPOnlineSetup.exe" "$setup"

echo old > "$folder/ESPOnlineSetup.exe"
echo old > "$folder/ESPOnlineSetup.zip"
out=$(bash stubs/start.sh "$folder" < <(sleep 60 2>/dev/null) 2>&1)
check "second run: the setup starts again" has "ESPOnline setup started"
check "second run: the old setup exe is replaced" cmp -s "$folder/ESPOnlineSetup.exe" "$setup"

# A failed download leaves the program waiting on Enter, which comes once the message shows.
NO_SETUP=1 bash stubs/start.sh "$folder" > "$tmp/out" 2>&1 < <(for i in {1..300}; do
    grep -qs "Download failed" "$tmp/out" && break; sleep 0.1; done; echo)
out=$(<"$tmp/out")
check "failed download: says so" has "Download failed"

out=$(bash stubs/start.sh < /dev/null 2>&1)
check "no registry entry: says so" has "Registry entry not found"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
