#!/usr/bin/env bash
# stunnel4, TLS in front of tinyproxy: 127.0.0.1:18160 (Peers.StunnelHttpsProxy) answers TLS with
# the stand-in's certificate for localhost and passes the plain stream on to tinyproxy (18110).
set -euo pipefail
state=$1
dir=$state/stunnel
mkdir -p "$dir"
cat >"$dir/stunnel.conf" <<CONF
foreground = yes
pid =
output = $dir/stunnel.log
[https-proxy]
accept = 127.0.0.1:18160
connect = 127.0.0.1:18110
cert = $state/standin/server.pem
key = $state/standin/server.key
CONF
nohup stunnel4 "$dir/stunnel.conf" >"$dir/stunnel.out" 2>&1 &
echo $! >"$state/stunnel.pid"
