#!/usr/bin/env bash
# Builds the program and its tests, starts the service stand-in (stubs/api_server.py) on a free
# port, points the tests' config.json at it and runs the tests under Mono with HOME in a fresh
# temp folder.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build tests/SolvoMex.Tests.csproj -c Release -nologo -v q
out=tests/bin/Release/net48
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

work=$(mktemp -d)
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/api_server.py "$port" --events "$work/events.jsonl" > "$work/stub.log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null || true; rm -rf "$work"' EXIT
python3 - "$out/config.json" "$port" <<'PY'
import json, socket, sys, time
path, port = sys.argv[1], int(sys.argv[2])
with open(path) as f:
    config = json.load(f)
config["apiUrl"] = "http://127.0.0.1:%d/" % port
with open(path, "w") as f:
    json.dump(config, f, indent=2)
for _ in range(100):
    try:
        socket.create_connection(("127.0.0.1", port), 1).close()
        break
    except OSError:
        time.sleep(0.1)
PY

mkdir "$work/home"
status=0
HOME="$work/home" STUB_EVENTS="$work/events.jsonl" mono "$runner" "$out/SolvoMex.Tests.dll" -noshadow -xml "$work/results.xml" || status=$?
python3 - "$work/results.xml" <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print("%s passed, %s failed, %s skipped" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors")), a.get("skipped")))
PY
exit $status
