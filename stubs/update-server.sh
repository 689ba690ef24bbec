#!/bin/sh
# Stand-in for the update server of the front desk program: builds the front desk stand-in
# (stubs/FrontDesk) at a stable and at a newer pilot version, zips each, writes
# releases/frontdesk/latest.json and pilots.json with their SHA-256 fingerprints, and serves
# them on 127.0.0.1 with Python's http.server.
# Usage: stubs/update-server.sh [port] [stable version] [pilot version]
set -e
port=${1:-8080} stable=${2:-4.2.0.0} pilot=${3:-4.3.0.0}
here=$(cd "$(dirname "$0")" && pwd)
out=$here/update-server
rm -rf "$out"
mkdir -p "$out/www/releases/frontdesk"
for v in "$stable" "$pilot"; do
    dotnet build "$here/FrontDesk" -nologo -v q -p:FileVersion="$v" -o "$out/build/$v"
    (cd "$out/build/$v" && python3 -m zipfile -c "$out/$v.zip" MyHotelFrontdesk.exe)
done
cd "$out/www/releases/frontdesk"
cp "$out/$stable.zip" latest.zip
cp "$out/$pilot.zip" "pilot-$pilot.zip"
printf '{ "version": "%s", "sha256": "%s" }\n' "$stable" "$(sha256sum latest.zip | cut -d' ' -f1)" > latest.json
printf '[ { "version": "%s", "key": "releases/frontdesk/pilot-%s.zip", "sha256": "%s", "notes": "%s" } ]\n' \
    "$pilot" "$pilot" "$(sha256sum "pilot-$pilot.zip" | cut -d' ' -f1)" 'The new room plan.\nTry it on one front desk first.' > pilots.json
echo "update server: http://127.0.0.1:$port/ (MYHOTEL_UPDATE_SERVER=http://127.0.0.1:$port/)"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$out/www"
