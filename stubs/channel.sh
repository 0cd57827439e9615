#!/usr/bin/env bash
# Stand-in for History Checker's alpha channel server (outside, can't be had): publishes a release into a
# folder and serves it on 127.0.0.1 (port $PORT, default 8000) with python3 -m http.server.
#   bash stubs/channel.sh <folder> <app version> [<launcher version>]
# Builds the stand-in app (stubs/HistoryChecker.Alpha) at <app version> and zips it; with <launcher version>,
# builds src/HistoryChecker.Updater at that Version as the published launcher; writes <folder>/alpha.json.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
folder="$1" version="$2" launcher="${3:-}" port="${PORT:-8000}"
url="http://127.0.0.1:$port"
mkdir -p "$folder" && folder="$(cd "$folder" && pwd)"
build="$(mktemp -d)"
trap 'rm -rf "$build"' EXIT

dotnet build "$root/stubs/HistoryChecker.Alpha" -nologo -v q -p:Version="$version" -o "$build/app" >&2
package="HistoryChecker.Alpha-$version-win-x64.zip"
(cd "$build/app" && python3 -m zipfile -c "$folder/$package" *)
downloads="\"win-x64-update\": \"$url/$package\""
sha256="\"$package\": \"$(sha256sum "$folder/$package" | cut -d' ' -f1)\""

if [ -n "$launcher" ]; then
  dotnet build "$root/src/HistoryChecker.Updater" -nologo -v q -p:Version="$launcher" -o "$build/launcher" >&2
  cp "$build/launcher/HistoryChecker.Updater.exe" "$folder/"
  downloads="$downloads, \"win-x64-launcher\": \"$url/HistoryChecker.Updater.exe\""
  sha256="$sha256, \"HistoryChecker.Updater.exe\": \"$(sha256sum "$folder/HistoryChecker.Updater.exe" | cut -d' ' -f1)\""
fi

cat > "$folder/alpha.json" <<JSON
{
  "version": "$version",
  "launcherVersion": "$launcher",
  "downloads": { $downloads },
  "sha256": { $sha256 }
}
JSON
echo "Published History Checker $version${launcher:+ and launcher $launcher} at $url/alpha.json" >&2
cd "$folder"
exec python3 -m http.server "$port" --bind 127.0.0.1
