#!/bin/bash
# Builds MisaDex, starts the stand-in update server (stubs/UpdateServer) on port 3111 serving the
# folder given as $1 (./updates unless given), then starts MisaDex under Mono.
set -e
cd "$(dirname "$0")"
UPDATES="${1:-updates}"
mkdir -p "$UPDATES"
dotnet build MisaDex.sln -c Release -v q -nologo

# A first start points the update check at this machine; an existing settings file is left as it is.
if [ ! -f "$HOME/MisaDex/MisaDexSettings.xml" ]; then
    mkdir -p "$HOME/MisaDex"
    printf '<?xml version="1.0" encoding="utf-8"?>\n<Settings>\n  <UpdateHost>127.0.0.1</UpdateHost>\n</Settings>\n' > "$HOME/MisaDex/MisaDexSettings.xml"
fi

mono stubs/UpdateServer/bin/Release/net48/UpdateServer.exe "$UPDATES" &
SERVER=$!
trap 'kill $SERVER' EXIT
sleep 1

export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
    mono src/MisaDex/bin/Release/net48/MisaDex.exe
else
    xvfb-run -a mono src/MisaDex/bin/Release/net48/MisaDex.exe
fi
