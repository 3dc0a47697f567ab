#!/usr/bin/env bash
# The SOCKS4A peer (dante does not do SOCKS4A): OpenSSH's dynamic forwarding, `ssh -D`, on
# 127.0.0.1:18140 (Peers.SshSocks), through an sshd of its own on 127.0.0.1:18141 that root logs
# in to with a key; configuration and keys under $1/socks4a.
set -euo pipefail
state=$1
dir=$state/socks4a
mkdir -p "$dir" /run/sshd
[ -e "$dir/host_key" ] || ssh-keygen -q -t rsa -b 2048 -N '' -f "$dir/host_key"
[ -e "$dir/client_key" ] || ssh-keygen -q -t rsa -b 2048 -N '' -f "$dir/client_key"
cp "$dir/client_key.pub" "$dir/authorized_keys"
cat >"$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 18141
HostKey $dir/host_key
PidFile $state/socks4a-sshd.pid
AuthorizedKeysFile $dir/authorized_keys
StrictModes no
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
AllowUsers root
PermitRootLogin prohibit-password
AllowTcpForwarding yes
CONF
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/18141) 2>/dev/null && break
  sleep 0.1
done
nohup ssh -N -D 127.0.0.1:18140 -p 18141 -i "$dir/client_key" -o BatchMode=yes -o ExitOnForwardFailure=yes \
  -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null root@127.0.0.1 >"$dir/ssh.log" 2>&1 &
echo $! >"$state/socks4a.pid"
