#!/usr/bin/env bash
# A PAC file served over HTTP on 127.0.0.1:18170 (Peers.PacServer), at /proxy.pac: host localhost
# goes through tinyproxy (18110), every other host DIRECT.
set -euo pipefail
state=$1
dir=$state/pac
mkdir -p "$dir"
cat >"$dir/proxy.pac" <<'PAC'
function FindProxyForURL(url, host) {
    if (dnsDomainIs(host, "localhost"))
        return "PROXY 127.0.0.1:18110";
    return "DIRECT";
}
PAC
nohup /usr/bin/python3 -m http.server 18170 --bind 127.0.0.1 --directory "$dir" >"$dir/http.log" 2>&1 &
echo $! >"$state/pac.pid"
