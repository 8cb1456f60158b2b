#!/bin/bash
# Starts the servers the network tests (NetworkActionTests) talk to, all on 127.0.0.1:
# FTP (pyftpdlib), SFTP (a separate sshd), SMTP (aiosmtpd delivering into a Maildir) and IMAP
# (dovecot serving that Maildir); and installs unixODBC with its SQLite driver for the ODBC tests. Safe to run again: installs only what is missing and starts
# only the servers whose port is not open yet. Ports, user and password are shared with the tests.
set -e

FTP_PORT=${CALVAREX_FTP_PORT:-2121}
SFTP_PORT=${CALVAREX_SFTP_PORT:-2222}
SMTP_PORT=${CALVAREX_SMTP_PORT:-2525}
IMAP_PORT=${CALVAREX_IMAP_PORT:-1143}
TEST_USER=calvarex
TEST_PASSWORD=calvarex-pw
MAIL_USER=calvarex@localhost
STATE=/var/lib/calvarex-tests
PY=/usr/bin/python3

need=""
[ -x /usr/sbin/sshd ] || need="$need openssh-server"
[ -x /usr/sbin/dovecot ] && [ -e /usr/lib/dovecot/imap ] || need="$need dovecot-imapd"
[ -x $PY ] && $PY -c 'import pyftpdlib' 2>/dev/null || need="$need python3-pyftpdlib"
[ -x $PY ] && $PY -c 'import aiosmtpd' 2>/dev/null || need="$need python3-aiosmtpd"
odbcinst -q -d -n SQLite3 >/dev/null 2>&1 || need="$need unixodbc libsqliteodbc"
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $need >/dev/null
fi

# One local user: FTP and SFTP log in as it and share its home, and the mail goes to its Maildir.
id -u $TEST_USER >/dev/null 2>&1 || useradd -m -s /bin/sh $TEST_USER
echo "$TEST_USER:$TEST_PASSWORD" | chpasswd
HOME_DIR=$(getent passwd $TEST_USER | cut -d: -f6)
mkdir -p $STATE /run/sshd
runuser -u $TEST_USER -- mkdir -p $HOME_DIR/Maildir/cur $HOME_DIR/Maildir/new $HOME_DIR/Maildir/tmp

port_open() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
start() { setsid nohup "$@" >>$STATE/servers.log 2>&1 < /dev/null & }

if ! port_open $FTP_PORT; then
    start runuser -u $TEST_USER -- $PY -m pyftpdlib -i 127.0.0.1 -p $FTP_PORT -w -d $HOME_DIR \
        -u $TEST_USER -P $TEST_PASSWORD
fi

if ! port_open $SFTP_PORT; then
    [ -f $STATE/ssh_host_ed25519_key ] || ssh-keygen -q -t ed25519 -N '' -f $STATE/ssh_host_ed25519_key
    cat > $STATE/sshd_config <<EOF
Port $SFTP_PORT
ListenAddress 127.0.0.1
HostKey $STATE/ssh_host_ed25519_key
PidFile $STATE/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $TEST_USER
Subsystem sftp internal-sftp
EOF
    /usr/sbin/sshd -f $STATE/sshd_config
fi

if ! port_open $SMTP_PORT; then
    start runuser -u $TEST_USER -- $PY -m aiosmtpd -n -l 127.0.0.1:$SMTP_PORT \
        -c aiosmtpd.handlers.Mailbox $HOME_DIR/Maildir
fi

if ! port_open $IMAP_PORT; then
    echo "$MAIL_USER:{PLAIN}$TEST_PASSWORD:$(id -u $TEST_USER):$(id -g $TEST_USER)::$HOME_DIR::" > $STATE/dovecot-users
    chmod 644 $STATE/dovecot-users
    mkdir -p $STATE/dovecot-run
    cat > $STATE/dovecot.conf <<EOF
protocols = imap
listen = 127.0.0.1
base_dir = $STATE/dovecot-run
log_path = $STATE/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
mail_location = maildir:~/Maildir
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $STATE/dovecot-users
}
userdb {
  driver = passwd-file
  args = username_format=%u $STATE/dovecot-users
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
EOF
    /usr/sbin/dovecot -c $STATE/dovecot.conf
fi

for port in $FTP_PORT $SFTP_PORT $SMTP_PORT $IMAP_PORT; do
    for i in $(seq 1 50); do
        port_open $port && break
        sleep 0.2
    done
    port_open $port || { echo "server on port $port did not start; see $STATE" >&2; exit 1; }
done
echo "test servers up: ftp $FTP_PORT, sftp $SFTP_PORT, smtp $SMTP_PORT, imap $IMAP_PORT"
