#!/usr/bin/env bash
# socat as the Redirect proxy: 127.0.0.1:18150 (Peers.SocatRedirect) forwards every connection,
# as it comes, to the stand-in's HTTP port 18080.
set -euo pipefail
state=$1
nohup socat TCP-LISTEN:18150,bind=127.0.0.1,reuseaddr,fork TCP:127.0.0.1:18080 >"$state/socat.log" 2>&1 &
echo $! >"$state/socat.pid"
