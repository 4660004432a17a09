#!/usr/bin/env bash
# Starts the stand-ins (stubs/) and the bot against them, with stubs/config.yml as the bot's config.
# Each start is a fresh world: the stand-ins answer from stubs/out/data.json, a new copy of stubs/data.json
# (edit it while the bot runs), and the bot starts with new databases.
set -e
cd "$(dirname "$0")"
dotnet build Stubs.csproj -o out/stubs
dotnet build ../src/GL-Alliance-Bot.csproj -o out/bot
cp config.yml out/bot/config.yml
rm -f out/bot/*.db
cp data.json out/data.json
dotnet out/stubs/Stubs.dll --DataFile="$PWD/out/data.json" --AttachmentsFolder="$PWD/out/attachments" &
stub=$!
trap 'kill $stub' EXIT
until curl -s -o /dev/null http://127.0.0.1:5080/Alliances/get?name=; do sleep 0.5; done
cd out/bot && dotnet GL-Alliance-Bot.dll
