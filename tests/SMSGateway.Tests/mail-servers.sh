#!/bin/sh
# Starts (or stops) the real mail servers from Debian on 127.0.0.1 for the e-mail jobs: aiosmtpd
# (python3-aiosmtpd) delivers into DIR/Maildir, which dovecot-pop3d serves to USER:PASSWORD.
#   mail-servers.sh start DIR SMTP_PORT POP3_PORT USER PASSWORD
#   mail-servers.sh stop DIR
# Run as root: dovecot starts as root, and both servers work on the Maildir as the user mail.
set -e
dir=$(realpath "$2")
if [ "$1" = stop ]; then
    kill "$(cat "$dir/smtpd.pid")" "$(cat "$dir/run/master.pid")" 2>/dev/null || true
    exit 0
fi
mkdir -p "$dir/Maildir/new" "$dir/Maildir/cur" "$dir/Maildir/tmp" "$dir/run"
chown -R mail:mail "$dir/Maildir"
chmod 755 "$dir"
echo "$5:{PLAIN}$6" > "$dir/passwd"
cat > "$dir/dovecot.conf" <<CONF
protocols = pop3
listen = 127.0.0.1
base_dir = $dir/run
log_path = $dir/dovecot.log
ssl = no
disable_plaintext_auth = no
first_valid_uid = 1
mail_location = maildir:$dir/Maildir
passdb {
  driver = passwd-file
  args = $dir/passwd
}
userdb {
  driver = static
  args = uid=mail gid=mail home=$dir
}
service pop3-login {
  inet_listener pop3 {
    port = $4
  }
}
CONF
dovecot -c "$dir/dovecot.conf"
setpriv --reuid=mail --regid=mail --clear-groups /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$3" \
    -c aiosmtpd.handlers.Mailbox "$dir/Maildir" > "$dir/smtpd.log" 2>&1 &
echo $! > "$dir/smtpd.pid"
# Both listen once they answer.
for i in $(seq 50); do
    if python3 -c "import socket,sys; [socket.create_connection(('127.0.0.1', p), 1).close() for p in ($3, $4)]" 2>/dev/null; then
        exit 0
    fi
    sleep 0.1
done
echo "mail servers did not start" >&2
exit 1
