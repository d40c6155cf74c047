#!/usr/bin/env bash
# Starts the Graph stand-in (stubs/GraphStandIn) on https://localhost:7443 and waits until it
# answers. MSAL only takes an https authority, so the first run makes a localhost certificate
# with openssl and adds it to this machine's trusted certificates (as root).
# With a command after it, the script runs that command and then stops the stand-in, exiting with
# the command's code; without one, it leaves the stand-in running.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
url=https://localhost:7443
cert=$here/GraphStandIn/bin/localhost

mkdir -p "$here/GraphStandIn/bin"
if [ ! -f "$cert.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost -keyout "$cert.key" -out "$cert.crt" 2>/dev/null
fi
if ! cmp -s "$cert.crt" /usr/local/share/ca-certificates/graph-standin.crt; then
  cp "$cert.crt" /usr/local/share/ca-certificates/graph-standin.crt
  update-ca-certificates >/dev/null 2>&1
fi

if curl -s -o /dev/null "$url/"; then
  echo "graph-standin: already running at $url"
else
  dotnet build "$here/GraphStandIn" -nologo -v q -o "$here/GraphStandIn/bin/out" >/dev/null
  dotnet "$here/GraphStandIn/bin/out/GraphStandIn.dll" --urls "$url" \
    --Kestrel:Certificates:Default:Path="$cert.crt" --Kestrel:Certificates:Default:KeyPath="$cert.key" \
    >"$here/GraphStandIn/bin/standin.log" 2>&1 &
  pid=$!
  for _ in $(seq 60); do
    curl -s -o /dev/null "$url/" && break
    kill -0 "$pid" 2>/dev/null || { cat "$here/GraphStandIn/bin/standin.log"; exit 1; }
    sleep 1
  done
  if [ $# -gt 0 ]; then
    trap 'kill "$pid"; wait "$pid" || true' EXIT
  else
    echo "graph-standin: running at $url (pid $pid; stop it with: kill $pid)"
  fi
fi
[ $# -eq 0 ] || "$@"
