#!/usr/bin/env bash
# tinyproxy, an HTTP proxy (CONNECT) without authentication, on 127.0.0.1:18110 (Peers.TinyProxy).
# CONNECT goes only to the stand-in's ports 18080 and 18443; any other port is refused (403).
# (tinyproxy's Basic authentication closes the connection after its 407, where HttpAuthManager
# answers on the same connection: squid is the authenticating peer.)
set -euo pipefail
state=$1
dir=$state/tinyproxy
mkdir -p "$dir"
cat >"$dir/tinyproxy.conf" <<CONF
User nobody
Group nogroup
Port 18110
Listen 127.0.0.1
Timeout 60
MaxClients 20
Allow 127.0.0.1
ConnectPort 18080
ConnectPort 18443
LogLevel Info
CONF
nohup tinyproxy -d -c "$dir/tinyproxy.conf" >"$dir/tinyproxy.log" 2>&1 &
echo $! >"$state/tinyproxy.pid"
