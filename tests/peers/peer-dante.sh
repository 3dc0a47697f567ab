#!/usr/bin/env bash
# dante-server, a SOCKS4 and SOCKS5 proxy, on 127.0.0.1:18130 (Peers.Dante). SOCKS5 clients must
# log in with the system user evdanorproxy (password proxy-secret); SOCKS4 needs none.
set -euo pipefail
state=$1
dir=$state/dante
user=evdanorproxy
id "$user" >/dev/null 2>&1 || useradd --system --no-create-home --shell /usr/sbin/nologin "$user"
echo "$user:proxy-secret" | chpasswd
mkdir -p "$dir"
cat >"$dir/danted.conf" <<CONF
logoutput: $dir/danted.log
internal: 127.0.0.1 port = 18130
external: 127.0.0.1
clientmethod: none
socksmethod: username none
user.privileged: root
user.unprivileged: nobody
client pass { from: 127.0.0.0/8 to: 0.0.0.0/0 }
socks pass { from: 127.0.0.0/8 to: 127.0.0.0/8 command: connect }
CONF
nohup danted -f "$dir/danted.conf" -p "$dir/danted.run.pid" >"$dir/danted.out" 2>&1 &
echo $! >"$state/dante.pid"
