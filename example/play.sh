#!/usr/bin/env bash
# Starts the example game with a build of the plug-in installed:
#   bash example/play.sh 001|002 GAME_DIR    (commands on standard input)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
case "${1:-}" in
  001) project=Example.csproj plugin=Texture_Replacer.csproj ;;
  002) project=Example.IL2CPP.csproj plugin=Texture_Replacer.IL2CPP.csproj ;;
  *) echo "usage: play.sh 001|002 GAME_DIR" >&2; exit 2 ;;
esac
game=${2:?usage: play.sh 001|002 GAME_DIR}
dotnet build "$here/../Texture_Replacer/$plugin" -nologo -v q -o "$here/bin/plugin-$1" >&2
mkdir -p "$game/BepInEx/plugins"
cp "$here/bin/plugin-$1/Texture_Replacer.dll" "$game/BepInEx/plugins/"
dotnet build "$here/$project" -nologo -v q >&2
exec dotnet run --no-build --project "$here/$project" -- "$game"
