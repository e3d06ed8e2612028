#!/bin/sh
# Stands in for installing the plug-in into the game and starting it with BepInEx: builds the plug-in, its update patcher and
# the host, lays out a stand-in game folder, copies QuavoNor*.dll to BepInEx/plugins/QuavoNor and QuavoNor.Updater.dll to
# BepInEx/patchers/QuavoNorUpdater, then runs the host. Usage: stubs/BepInEx.Host/start-plugin.sh <game folder> [--frames N] [--print]
set -e
game=$(realpath -m "${1:?usage: start-plugin.sh <game folder> [--frames N] [--print]}"); shift
cd "$(dirname "$0")/../.."
for p in QuavoNor/QuavoNor.csproj QuavoNor/Updater/QuavoNor.Updater.csproj stubs/BepInEx.Host/BepInEx.Host.csproj; do dotnet build "$p" -nologo -v q; done
dotnet run --no-build --project stubs/BepInEx.Host -- layout "$game"
mkdir -p "$game/BepInEx/plugins/QuavoNor" "$game/BepInEx/patchers/QuavoNorUpdater"
cp QuavoNor/bin/Debug/net6.0/QuavoNor*.dll "$game/BepInEx/plugins/QuavoNor/"
cp QuavoNor/Updater/bin/Debug/net6.0/QuavoNor.Updater.dll "$game/BepInEx/patchers/QuavoNorUpdater/"
dotnet run --no-build --project stubs/BepInEx.Host -- "$game" "$@"
