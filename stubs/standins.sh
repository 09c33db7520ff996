#!/bin/bash
# Starts the stand-ins for what these machines lack (run as root, with the built program):
#   bash stubs/standins.sh path/to/Program.exe
# - the HTTPS hosts: /etc/hosts, certificate and Mono trust (setup-https.sh), then https_server.py
#   in the background, serving stubs/www;
# - the update catalog on raw.githubusercontent.com names build 152 with the given program as its
#   installer on github.com, with that file's SHA-256;
# - the game: a working copy of stubs/game in stubs/.state/World_of_Tanks_EU, registered as an
#   installed client in Mono's registry (an uninstall entry, where Engine.DiscoverGames looks).
# schtasks.exe is a script in this folder: callers put stubs/ on PATH.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
program=$(realpath "$1")
state=${STUB_STATE_DIR:-$here/.state}
bash "$here/setup-https.sh"
release=$here/www/renrenor/wot-drops-miner-updates/releases/download/modpack-0.0.46
catalog=$here/www/renrenor/wot-drops-miner-updates/main
mkdir -p "$release" "$catalog"
cp "$program" "$release/Renrenor-Modpack-Setup-2.4.1-0.0.46.exe"
sha=$(sha256sum "$release/Renrenor-Modpack-Setup-2.4.1-0.0.46.exe" | cut -d' ' -f1)
cat > "$catalog/modpack-version.json" <<JSON
{"version":152,"displayVersion":"0.0.46","notes":["Новий приціл у каталозі","Швидше встановлення"],"download":"https://t.me/renrenor/1600","file":"https://github.com/renrenor/wot-drops-miner-updates/releases/download/modpack-0.0.46/Renrenor-Modpack-Setup-2.4.1-0.0.46.exe","sha256":"$sha"}
JSON
if [ -s "$state/https_server.pid" ] && kill -0 "$(cat "$state/https_server.pid")" 2>/dev/null; then :
else
    nohup python3 "$here/https_server.py" >>"$state/server.out" 2>&1 &
    for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.1; done
fi
game=$state/World_of_Tanks_EU
[ -d "$game" ] || cp -r "$here/game" "$game"
csharp -e "using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WOT.EU.STUB\")) { key.SetValue(\"DisplayName\", \"World of Tanks EU\"); key.SetValue(\"InstallLocation\", \"$game\"); }"
