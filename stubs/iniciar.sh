#!/usr/bin/env bash
# Start command: builds the launcher, lays out a game folder in juego/ (outside git's view) with the
# stand-in game, starts the stand-in server and runs the launcher there with the switches given.
# Usage: bash stubs/iniciar.sh [/prueba] [/verificar] [/jugar] [/captura file.png]
set -eu
raiz=$(cd "$(dirname "$0")/.." && pwd)
juego="$raiz/juego"
puerto=${PUERTO:-18080}
dotnet build "$raiz/src/Launcher.csproj" -c Release -nologo -v q
mkdir -p "$juego/servidor"
cp "$raiz/src/bin/Release/net48/Launcher.exe" "$juego/"
mcs -nologo -out:"$juego/main.exe" "$raiz/stubs/main.cs"
touch "$juego/Main.dll" "$juego/main.premium"
# What the stand-in serves: the launcher-info feed and a list of its files. No signature can be
# made without the publisher's key, so lista.sig holds random bytes and the launcher refuses it.
cp "$raiz/stubs/servidor/launcher-info.json" "$juego/servidor/"
{
    echo "SELNOVIO-PARCHE 1"
    echo "version=servidor de reemplazo"
    echo "f $(sha256sum < "$juego/servidor/launcher-info.json" | cut -d' ' -f1) $(stat -c %s "$juego/servidor/launcher-info.json") launcher-info.json"
} > "$juego/servidor/lista.txt"
head -c 384 /dev/urandom > "$juego/servidor/lista.sig"
python3 "$raiz/stubs/servidor.py" "$puerto" "$juego/servidor" 2>"$juego/servidor.log" &
servidor=$!
trap 'kill $servidor' EXIT
sleep 1
cd "$juego"
x=""
[ -n "${DISPLAY:-}" ] || x="xvfb-run -a"
MONO_IOMAP=all http_proxy="http://127.0.0.1:$puerto" $x mono Launcher.exe "$@"
