#!/usr/bin/env bash
# Builds, prepares a folder, starts the update server's stand-in on 127.0.0.1:${PORT:-8443}, runs
# $1 (MisaNex or BraveDor) in the install folder and prints the logs. $2: badcert (the server's
# certificate fails by name; signed BraveDor.exe present), offline (no server; SaveMe.dll present)
# or missing (no server, no SaveMe.dll).
set -e
cd "$(dirname "$0")/.."
root=$(mktemp -d) port=${PORT:-8443} wait=20
export XDG_CONFIG_HOME=$root/config
url=https://localhost:$port
case "$2" in
  badcert) url=https://127.0.0.1:$port wait=0 ;;
  offline) url=https://127.0.0.1:1 ;;
  missing) url=https://127.0.0.1:1 wait=0 ;;
esac
dotnet build -v q > /dev/null
bash stubs/prepare.sh "$root" "$url"
python3 stubs/server.py "$port" "$root/server" "$root/certs/server.crt" "$root/certs/server.key" 2> "$root/server.log" & server=$!
trap 'kill $server' EXIT
cd "$root/app"
[[ "$1" = BraveDor || "$2" = badcert ]] && cp ../server/SaveMe/BraveDor.exe .
[ "$2" = offline ] && cp ../server/SaveMe/SaveMe.dll .
sleep 1
code=0; mono "$1.exe" || code=$?
echo "$1.exe exited with $code"
for i in $(seq $wait); do [ -f launched.log ] && break; sleep 1; done
tail -n +1 *.log ../server.log
echo "Folder: $root"
