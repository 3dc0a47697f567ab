#!/usr/bin/env bash
# Installs and starts the peers that the tests use, each on a loopback port (tests/Peers.cs names
# them): the stand-in for Evdanor's servers (stubs/), whose CA Mono is made to trust, then each
# tests/peers/peer-*.sh. Run as root; running it again restarts them.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
top=$(cd "$here/../.." && pwd)
state=/tmp/evdanor-peers
export DEBIAN_FRONTEND=noninteractive
packages="python3-cryptography $(cat "$here"/packages-*.txt 2>/dev/null | tr '\n' ' ' || true)"
dpkg -s $packages >/dev/null 2>&1 || apt-get install -y -qq $packages >/dev/null

mkdir -p "$state"
# Ends what an earlier run started.
for pid in "$state"/*.pid; do
  [ -e "$pid" ] && { kill "$(cat "$pid")" 2>/dev/null || true; rm -f "$pid"; }
done
sleep 0.5

/usr/bin/python3 "$top/stubs/evdanor_standin.py" "$state/standin" --ca-only
cert-sync --quiet "$state/standin/ca.pem" >/dev/null
rm -rf "$state/standin/received"
nohup /usr/bin/python3 "$top/stubs/evdanor_standin.py" "$state/standin" --http 18080 --https 18443 --mtls 18444 --sso 443 \
  >"$state/standin.log" 2>&1 &
echo $! >"$state/standin.pid"

for peer in "$here"/peer-*.sh; do
  [ -e "$peer" ] && bash "$peer" "$state"
done
sleep 1
echo "peers ready in $state"
