#!/bin/bash
# Stand-in for the download site: publishes release $1 of the product stand-in to stubs/site,
# in the layout that ConfigManager reads: <Branch>/manifest.json and <Branch>/releases/<ProductName>_v<version>.zip.
set -e
cd "$(dirname "$0")/.."
version="$1"
read -r product updater branch < <(python3 -c 'import json; c = json.load(open("src/Updater/Config.json")); print(c["ProductName"], c["UpdaterName"], c["Branch"])')
dotnet build -nologo -v q src/Updater
dotnet build -nologo -v q stubs/Product
site="stubs/site/$branch"
mkdir -p "$site/releases"
python3 -m zipfile -c "$site/releases/${product}_v$version.zip" "stubs/Product/bin/Debug/net48/$product.exe" "src/Updater/bin/Debug/net48/$updater.exe" stubs/install_prerequisites.ps1
printf '{"version": "%s"}\n' "$version" > "$site/manifest.json"
echo "Published $product $version to $site"
