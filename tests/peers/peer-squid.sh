#!/usr/bin/env bash
# squid, an HTTP proxy (CONNECT) that asks for authentication, on 127.0.0.1:18120 (Peers.Squid):
# NTLM first (its ntlm_fake_auth helper takes any user), then Basic for user evdanorproxy,
# password proxy-secret. It keeps the connection open after its 407, as authentication needs.
set -euo pipefail
state=$1
dir=$state/squid
mkdir -p "$dir"
echo "evdanorproxy:$(openssl passwd -apr1 proxy-secret)" >"$dir/passwd"
cat >"$dir/squid.conf" <<CONF
http_port 127.0.0.1:18120
pid_filename $dir/squid.pid
cache_log $dir/cache.log
access_log $dir/access.log
cache_store_log none
coredump_dir $dir
cache deny all
cache_mem 8 MB
shutdown_lifetime 0 seconds
dns_nameservers 127.0.0.1
auth_param ntlm program /usr/lib/squid/ntlm_fake_auth
auth_param ntlm children 2
auth_param basic program /usr/lib/squid/basic_ncsa_auth $dir/passwd
auth_param basic children 2
auth_param basic realm evdanor
acl stand_in port 18080 18443
acl authenticated proxy_auth REQUIRED
http_access deny !stand_in
http_access allow localhost authenticated
http_access deny all
CONF
chown -R proxy:proxy "$dir"
# A squid stopped just before takes a moment to exit, and a new one will not start beside it.
for _ in $(seq 100); do
  [ -e "$dir/squid.pid" ] && kill -0 "$(cat "$dir/squid.pid")" 2>/dev/null || break
  sleep 0.1
done
nohup squid -N -f "$dir/squid.conf" >"$dir/squid.out" 2>&1 &
echo $! >"$state/squid.pid"
