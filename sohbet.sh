#!/bin/bash
# Starts Sohbet under Mono with the stand-ins of stubs/, passing its arguments on.
# Where they are missing, it places the stand-in browser, and an ayarlar.txt with
# yerel_ip=127.0.0.1 so that nothing contacts the LAN address that the code names.
set -e
root=$(cd "$(dirname "$0")" && pwd)
exe=$root/src/bin/Debug/net48/Sohbet.exe
[ -e "$exe" ] || dotnet build "$root/src" -v q
browser=$HOME/.local/share/Google/Chrome/Application
[ -e "$browser/chrome.exe" ] || { mkdir -p "$browser"; cp "$root/stubs/chrome.exe" "$browser/"; }
config=$HOME/.local/share/Sohbet/ayarlar.txt
[ -e "$config" ] || { mkdir -p "$(dirname "$config")"; echo yerel_ip=127.0.0.1 > "$config"; }
MONO_IOMAP=all PATH="$root/stubs:$PATH" exec mono "$exe" "$@"
