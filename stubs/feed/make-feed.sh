#!/usr/bin/env bash
# Stand-in for the update and release-note servers: makes a feed folder that
# `python3 -m http.server` serves. It builds the example at each version given, packs its whole
# build output under lib/net48/ of UpdaterExample-{version}-full.nupkg, writes the RELEASES
# lines, and copies the release notes beside them.
# usage: bash stubs/feed/make-feed.sh FEED_FOLDER VERSION...
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
feed=$(mkdir -p "$1" && cd "$1" && pwd)
shift
: > "$feed/RELEASES"
for version in "$@"; do
    stage=$(mktemp -d)
    dotnet build "$here/../../example/UpdaterExample" -c Release -p:Version="$version" -o "$stage/lib/net48" >/dev/null
    package="UpdaterExample-$version-full.nupkg"
    (cd "$stage" && python3 -m zipfile -c "$feed/$package" lib)
    rm -rf "$stage"
    echo "$(sha1sum "$feed/$package" | cut -d' ' -f1) $package $(stat -c %s "$feed/$package")" >> "$feed/RELEASES"
done
cp "$here"/ReleaseNote.*.yaml "$feed/"
