#!/bin/sh
# Sustituto del instalador del juego (otro programa): prepara en DIR la
# carpeta de instalación que esperan TerraMon.exe y Desinstalar.exe.
# Uso: stubs/instalar.sh DIR, después de compilar (dotnet build o dotnet test tests).
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1/runtime/bin" "$1/launcher" "$1/app" "$1/recursos" "$HOME/Desktop"
cp "$raiz/stubs/javaw.exe" "$1/runtime/bin/javaw.exe"
echo "sustituto del launcher de Java" > "$1/launcher/TerraMonLauncher.jar"
echo "TerraMon Online" > "$1/LEEME.txt"
cp "$raiz/TerraMon/bin/Debug/net48/TerraMon.exe" "$raiz/Desinstalar/bin/Debug/net48/Desinstalar.exe" "$1/"
: > "$HOME/Desktop/TerraMon Online.lnk"
