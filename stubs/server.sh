#!/usr/bin/env bash
# Starts or stops the STAND-IN server of stubs/server.py (run as root, as these machines and CI do):
#   bash stubs/server.sh start LAUNCHER.exe VERSION [--corrupt]
#   bash stubs/server.sh stop
# start makes a CA and a certificate for updates.example and launcher-host.example, trusts the CA
# (update-ca-certificates, which also fills Mono's store), maps both names to 127.0.0.1 in
# /etc/hosts and serves on 127.0.0.1:443 in the background.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=/tmp/ghostsentinel-stand-in
case "${1:-}" in
  stop) if [ -f "$state/pid" ]; then kill "$(cat "$state/pid")" 2>/dev/null || true; rm -f "$state/pid"; fi; exit 0 ;;
  start) [ $# -ge 3 ] || { echo "usage: $0 start LAUNCHER.exe VERSION [--corrupt] | stop" >&2; exit 2; }; shift ;;
  *) echo "usage: $0 start LAUNCHER.exe VERSION [--corrupt] | stop" >&2; exit 2 ;;
esac
mkdir -p "$state"
if [ ! -f "$state/server.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=GhostSentinel stand-in CA" \
    -keyout "$state/ca.key" -out "$state/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" \
    -keyout "$state/server.key" -out "$state/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:updates.example,DNS:launcher-host.example\n' > "$state/san.ext"
  openssl x509 -req -in "$state/server.csr" -CA "$state/ca.pem" -CAkey "$state/ca.key" -CAcreateserial \
    -days 3650 -extfile "$state/san.ext" -out "$state/server.pem" 2>/dev/null
fi
cp "$state/ca.pem" /usr/local/share/ca-certificates/ghostsentinel-stand-in.crt
update-ca-certificates >/dev/null 2>&1
grep -q 'launcher-host.example' /etc/hosts || echo '127.0.0.1 updates.example launcher-host.example' >> /etc/hosts
bash "$0" stop
nohup python3 "$here/server.py" --cert "$state/server.pem" --key "$state/server.key" \
  --launcher "$(realpath "$1")" --version "$2" ${3:+"$3"} > "$state/server.log" 2>&1 &
echo $! > "$state/pid"
for _ in $(seq 50); do
  python3 -c "import socket; socket.create_connection(('127.0.0.1', 443), 1)" 2>/dev/null && exit 0
  sleep 0.2
done
echo "the stand-in server did not start; see $state/server.log" >&2
exit 1
