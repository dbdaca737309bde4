#!/usr/bin/env bash
# Starts CID Info Provider with the stand-ins: the host server over FOLDER (its port given to the
# program as http_proxy), libUser32.so, and Updater.exe in the working directory.
# Usage: bash stubs/start.sh FOLDER
set -e
here="$(cd "$(dirname "$0")" && pwd)"
bash "$here/build.sh"
dotnet build "$here/../src" -nologo -v q
rm -f "$here/out/port"
python3 "$here/server.py" "$1" > "$here/out/port" &
server=$!
trap 'kill $server' EXIT
until [ -s "$here/out/port" ]; do kill -0 $server; sleep 0.2; done
cd "$here/out"
http_proxy="http://127.0.0.1:$(cat port)" LD_LIBRARY_PATH=. mono ../../src/bin/Debug/net48/CID_Info_Provider.exe
