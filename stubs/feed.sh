#!/usr/bin/env bash
# Stand-in for the update feed: publishes VERSION in DIR as the launcher reads it (latest.json and
# releases/VERSION/). Serve DIR with: python3 -m http.server 8765 --bind 127.0.0.1 --directory DIR
# Usage: stubs/feed.sh DIR VERSION
set -e
dir=$1 version=$2
release=$dir/releases/$version
mkdir -p "$release"
# The game is compiled once, so every release carries the same treceMMO.exe bytes.
[ -f "$dir/treceMMO.exe" ] || mcs -out:"$dir/treceMMO.exe" "$(dirname "$0")/Game.cs"
cp "$dir/treceMMO.exe" "$release/treceMMO.exe"
echo "treceMMO pack $version" > "$release/treceMMO.pck"
entries=
for name in treceMMO.exe treceMMO.pck; do
	size=$(stat -c %s "$release/$name")
	sha=$(sha256sum "$release/$name" | cut -d' ' -f1)
	entries="$entries${entries:+,}{\"path\":\"$name\",\"size\":$size,\"sha256\":\"$sha\"}"
done
echo "{\"schema\":1,\"version\":\"$version\",\"files\":[$entries]}" > "$dir/latest.json"
