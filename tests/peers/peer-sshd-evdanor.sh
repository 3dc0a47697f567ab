#!/usr/bin/env bash
# SftpEvdanor's peer: OpenSSH's sshd on 127.0.0.1:2223 with its own configuration, host key and
# authorized keys under $1/sshd-evdanor. Key login only, as the stand-in's product (user
# evdproduct), chrooted: the product sees /upload (its home) and /download (the update files).
# The tests authorize the product's stored key in $1/sshd-evdanor/authorized_keys.
# sshd wants every component of a chroot owned by root and writable by no one else, which /tmp is
# not, so the chroot is /var/lib/evdanor-peers/sshd-evdanor.
set -euo pipefail
state="$1/sshd-evdanor"
root=/var/lib/evdanor-peers/sshd-evdanor
user=evdproduct
id "$user" >/dev/null 2>&1 || useradd --system --no-create-home --home-dir /upload --shell /usr/sbin/nologin -p '*' "$user"
rm -rf "$root/upload" "$root/download"
mkdir -p "$state" "$root/upload" "$root/download" /run/sshd
chmod 755 /var/lib/evdanor-peers "$root"
chown "$user" "$root/upload"
[ -e "$state/host_key" ] || ssh-keygen -q -t rsa -b 2048 -N '' -f "$state/host_key"
: >"$state/authorized_keys"
cat >"$state/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 2223
HostKey $state/host_key
PidFile $1/sshd-evdanor.pid
AuthorizedKeysFile $state/authorized_keys
StrictModes no
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $user
ChrootDirectory $root
ForceCommand internal-sftp
Subsystem sftp internal-sftp
CONF
/usr/sbin/sshd -f "$state/sshd_config" -E "$1/sshd-evdanor.log"
