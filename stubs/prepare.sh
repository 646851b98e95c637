#!/usr/bin/env bash
# Prepares folder $1 for a run against update server $2 (e.g. https://localhost:8443): certs/ (made
# and trusted once under $XDG_CONFIG_HOME), server/ (what the update server holds) and app/ (the
# install folder). Needs the build (dotnet build) first.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
misanex=$top/MisaNex/bin/Debug/net48 bravedor=$top/SaveMeUpdater/bin/Debug/net48
recorder=$top/stubs/Recorder/bin/Debug/net48/Recorder.exe
[ -f "$1/certs/ca.crl" ] || bash "$top/stubs/certs.sh" "$1/certs" > /dev/null 2>&1
cd "$1" && mkdir -p server/SaveMe app
echo 20261214 > server/SaveMe/versionUpdater.txt
echo 20261214 > server/SaveMe/versionApplication.txt
sign() { osslsigncode sign -certs certs/sign.crt -key certs/sign.key -in "$1" -out "$2" > /dev/null; }
sign "$bravedor/BraveDor.exe" server/SaveMe/BraveDor.exe
sign "$recorder" server/SaveMe/SaveMe.dll
cp "$misanex"/{MisaNex.exe,NLog.dll,NLog.config} "$recorder" app/
mv app/Recorder.exe app/adxregistrator.exe
sed "s#https://[^\"]*#$2#" "$misanex/MisaNex.exe.config" > app/MisaNex.exe.config
sed "s#https://[^\"]*#$2#" "$bravedor/BraveDor.exe.config" > app/BraveDor.exe.config
