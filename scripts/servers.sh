#!/bin/bash
# Local servers for trying and testing iStoLogTransfer, on 127.0.0.1 only (start also installs
# what is missing of Mono, sshd and tinyproxy from Debian's packages):
# OpenSSH's sshd on port 22 (SFTP, public-key login of the user istosftp) and tinyproxy on port 8888.
# Usage: scripts/servers.sh start|stop. Keys and settings live in $ISTO_SERVERS (default /tmp/isto-servers):
# client_key (accepted by sshd) and other_key (not accepted), both PEM RSA keys with passphrase isto-pass.
set -e
D=${ISTO_SERVERS:-/tmp/isto-servers}
SFTP_USER=istosftp
PASSPHRASE=isto-pass
PROXY_PORT=8888

stop() {
    for p in "$D/sshd.pid" "$D/tinyproxy.pid"; do
        [ -f "$p" ] || continue
        pid=$(cat "$p")
        kill "$pid" 2>/dev/null || true
        for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
        rm -f "$p"
    done
}

wait_port() {
    for _ in $(seq 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.1
    done
    echo "nothing listens on 127.0.0.1:$1" >&2
    return 1
}

start() {
    missing=$(for p in mono-complete openssh-server tinyproxy; do dpkg-query -W -f '${Status}' "$p" 2>/dev/null | grep -q ' installed' || echo "$p"; done)
    if [ -n "$missing" ]; then
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
    fi
    stop
    mkdir -p "$D" /run/sshd
    id "$SFTP_USER" >/dev/null 2>&1 || useradd -m -s /usr/sbin/nologin "$SFTP_USER"
    usermod -p '*' "$SFTP_USER"
    [ -f "$D/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$D/ssh_host_ed25519_key"
    for k in client_key other_key; do
        [ -f "$D/$k" ] || ssh-keygen -q -t rsa -b 3072 -m PEM -N "$PASSPHRASE" -f "$D/$k"
    done
    cp "$D/client_key.pub" "$D/authorized_keys"
    cat > "$D/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 22
HostKey $D/ssh_host_ed25519_key
PidFile $D/sshd.pid
AuthorizedKeysFile $D/authorized_keys
AuthenticationMethods publickey
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
AllowUsers $SFTP_USER
Subsystem sftp internal-sftp
CONF
    cat > "$D/tinyproxy.conf" <<CONF
Listen 127.0.0.1
Port $PROXY_PORT
Timeout 60
Allow 127.0.0.1
ConnectPort 22
MaxClients 20
PidFile "$D/tinyproxy.pid"
LogFile "$D/tinyproxy.log"
CONF
    /usr/sbin/sshd -f "$D/sshd_config"
    tinyproxy -c "$D/tinyproxy.conf"
    wait_port 22
    wait_port "$PROXY_PORT"
}

case "$1" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 1 ;;
esac
