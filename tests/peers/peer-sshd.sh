#!/usr/bin/env bash
# OpenSSH's sshd for the Sftp uploader (tests/Peers.cs: Sftp, SftpUser, SftpPassword,
# SftpReceived): on 127.0.0.1:2222, password login for the local user evdanor-sftp, whose
# SftpDirectory "upload" lies in its home. Its config and host key live in $1/sshd, its pid in
# $1/sshd.pid.
set -euo pipefail
state=$1
dir="$state/sshd"
user=evdanor-sftp
mkdir -p "$dir" /run/sshd
[ -e "$state/sshd.pid" ] && { kill "$(cat "$state/sshd.pid")" 2>/dev/null || true; rm -f "$state/sshd.pid"; sleep 0.5; }

id "$user" >/dev/null 2>&1 || useradd -m -s /bin/sh "$user"
echo "$user:evdanor-sftp-secret" | chpasswd
rm -rf "/home/$user/upload" && install -d -o "$user" -g "$user" "/home/$user/upload"
[ -e "$dir/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_key"

cat >"$dir/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port 2222
HostKey $dir/host_key
PidFile $state/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication no
UsePAM no
AllowUsers $user
Subsystem sftp internal-sftp
EOF
/usr/sbin/sshd -f "$dir/sshd_config" -E "$state/sshd.log"
