# Sourced by test.sh: MariaDB (127.0.0.1:3306, user master) and Samba (127.0.0.1:445)
# for the TouristService tests, each on throw-away folders; stopped when test.sh exits.
apt-get update -qq
apt-get -o DPkg::Lock::Timeout=600 install -y -qq mariadb-server samba >/dev/null

TS_DIR=$(mktemp -d /tmp/tourist-servers.XXXXXX)
export TS_DB_PASSWORD=master-test-pw TS_SMB_USER=tsbackup TS_SMB_PASSWORD=Smb-test-pw1 TS_SMB_SHARE=backup
export TS_SMB_DIR=$TS_DIR/share

tourist_servers_stop() {
    kill $(cat "$TS_DIR"/*.pid 2>/dev/null) 2>/dev/null || true
    sleep 2
    rm -rf "$TS_DIR" || true
}
trap tourist_servers_stop EXIT

mariadb-install-db --user=root --datadir="$TS_DIR/db" --auth-root-authentication-method=normal >/dev/null 2>&1
mariadbd --user=root --datadir="$TS_DIR/db" --socket="$TS_DIR/mysqld.sock" --pid-file="$TS_DIR/mysqld.pid" \
    --bind-address=127.0.0.1 --port=3306 --skip-name-resolve --log-error="$TS_DIR/mysqld.log" >/dev/null 2>&1 &
for _ in $(seq 60); do mariadb-admin --socket="$TS_DIR/mysqld.sock" ping >/dev/null 2>&1 && break; sleep 1; done
mariadb --socket="$TS_DIR/mysqld.sock" -uroot -e "CREATE USER 'master'@'%' IDENTIFIED BY '$TS_DB_PASSWORD';
    GRANT ALL ON *.* TO 'master'@'%' WITH GRANT OPTION; CREATE DATABASE tourist;"

chmod 755 "$TS_DIR"; mkdir -p "$TS_SMB_DIR" "$TS_DIR/smb"
id "$TS_SMB_USER" >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin "$TS_SMB_USER"
chown "$TS_SMB_USER" "$TS_SMB_DIR"
cat >"$TS_DIR/smb.conf" <<EOF
[global]
interfaces = 127.0.0.1
bind interfaces only = yes
smb ports = 445
disable netbios = yes
server role = standalone server
passdb backend = tdbsam:$TS_DIR/smb/passdb.tdb
private dir = $TS_DIR/smb
lock directory = $TS_DIR/smb
state directory = $TS_DIR/smb
cache directory = $TS_DIR/smb
ncalrpc dir = $TS_DIR/smb
pid directory = $TS_DIR
log file = $TS_DIR/smbd.log
[$TS_SMB_SHARE]
path = $TS_SMB_DIR
read only = no
valid users = $TS_SMB_USER
EOF
printf '%s\n%s\n' "$TS_SMB_PASSWORD" "$TS_SMB_PASSWORD" | smbpasswd -c "$TS_DIR/smb.conf" -s -a "$TS_SMB_USER" >/dev/null
smbd -D -s "$TS_DIR/smb.conf"
for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/445) 2>/dev/null && break; sleep 1; done
