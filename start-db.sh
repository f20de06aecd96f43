#!/usr/bin/env bash
# Installs and starts the real MariaDB that the program records test results in: mariadbd on
# 127.0.0.1 port 3307 with its data in /tmp/eric-db, root with the password src/App.config
# names, the schema src/er_programmer.sql loaded, and the name db.example pointed at this machine.
# Running it again does no harm.
set -e
cd "$(dirname "$0")"
DATA=/tmp/eric-db
command -v mariadbd > /dev/null || {
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server > /dev/null
}
grep -q ' db.example$' /etc/hosts || echo '127.0.0.1 db.example' >> /etc/hosts
if ! mariadb-admin --socket=$DATA/mysqld.sock ping > /dev/null 2>&1; then
    [ -d $DATA/mysql ] || mariadb-install-db --user=root --datadir=$DATA --auth-root-authentication-method=normal > /dev/null 2>&1
    mariadbd --user=root --datadir=$DATA --bind-address=127.0.0.1 --port=3307 \
        --socket=$DATA/mysqld.sock --pid-file=$DATA/mysqld.pid --log-error=$DATA/error.log < /dev/null > /dev/null 2>&1 &
    for n in $(seq 60); do
        mariadb-admin --socket=$DATA/mysqld.sock ping > /dev/null 2>&1 && break
        sleep 0.5
    done
fi
mariadb --socket=$DATA/mysqld.sock -u root -pDB_PASSWORD -e "SELECT 1" > /dev/null 2>&1 ||
    mariadb --socket=$DATA/mysqld.sock -u root -e "ALTER USER root@localhost IDENTIFIED BY 'DB_PASSWORD', root@'127.0.0.1' IDENTIFIED BY 'DB_PASSWORD'"
mariadb -h db.example -P 3307 -u root -pDB_PASSWORD < src/er_programmer.sql
