#!/usr/bin/env bash
# The start command: builds the program and the records-server stand-in, lays out run/live like the
# game's folders (the sample SavedVariables file is copied there when absent), points the program
# at the stand-in and starts both. The program needs a display, and a tray to show its icon.
# Usage: stubs/start.sh [PORT]
set -eu
cd "$(dirname "$0")/.."
port=${1:-5080}
app=run/live/AddOns/EssentialHousingCommunity

dotnet build src
dotnet build stubs/RecordsServer
mkdir -p "$app" run/live/SavedVariables
cp -r src/bin/Debug/net48/. "$app"
[ -f run/live/SavedVariables/EssentialHousingCommunity.lua ] || cp stubs/SavedVariables/EssentialHousingCommunity.lua run/live/SavedVariables/
sed -i "s#https://records-server.example/#http://127.0.0.1:$port/#" "$app/EssentialHousingCommunity.exe.config"
# Windows always has the per-user Run key; Mono's registry needs it made.
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run

mono stubs/RecordsServer/bin/Debug/net48/RecordsServer.exe "$port" &
server=$!
trap 'kill $server' EXIT
cd "$app"
mono EssentialHousingCommunity.exe
