#!/bin/bash
# Installs and starts what the program and its tests need, from Debian's packages:
# MariaDB (catalogue `importador` and destinations) and PostgreSQL (source) on 127.0.0.1,
# unixODBC with the PostgreSQL and MariaDB drivers, and the es_ES.UTF-8 locale.
# User importador / importador on both servers.
set -e
export DEBIAN_FRONTEND=noninteractive
if ! command -v mariadbd >/dev/null || ! command -v pg_ctlcluster >/dev/null || [ ! -e /usr/lib/x86_64-linux-gnu/odbc/psqlodbcw.so ]; then
  apt-get update -qq
  apt-get install -y -qq mariadb-server postgresql unixodbc odbc-postgresql odbc-mariadb locales >/dev/null
fi
if ! locale -a | grep -qi '^es_ES.utf8$'; then
  sed -i 's/^# *es_ES.UTF-8 UTF-8/es_ES.UTF-8 UTF-8/' /etc/locale.gen
  grep -q '^es_ES.UTF-8 UTF-8' /etc/locale.gen || echo 'es_ES.UTF-8 UTF-8' >> /etc/locale.gen
  locale-gen >/dev/null
fi
cat > /etc/mysql/mariadb.conf.d/90-importador.cnf <<'CNF'
[mysqld]
bind-address = 127.0.0.1
local_infile = 1
log_bin_trust_function_creators = 1
lower_case_table_names = 0
CNF
if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe >/dev/null 2>&1 &)
  for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE USER IF NOT EXISTS 'importador'@'127.0.0.1' IDENTIFIED BY 'importador';
CREATE USER IF NOT EXISTS 'importador'@'localhost' IDENTIFIED BY 'importador';
GRANT ALL PRIVILEGES ON *.* TO 'importador'@'127.0.0.1' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'importador'@'localhost' WITH GRANT OPTION;
CREATE DATABASE IF NOT EXISTS importador;"
PGVER=$(ls /etc/postgresql | sort -n | tail -1)
pg_ctlcluster "$PGVER" main status >/dev/null 2>&1 || pg_ctlcluster "$PGVER" main start
su postgres -c "psql -qtc \"SELECT 1 FROM pg_roles WHERE rolname='importador'\" | grep -q 1 || psql -qc \"CREATE ROLE importador LOGIN SUPERUSER PASSWORD 'importador'\""
su postgres -c "psql -qtc \"SELECT 1 FROM pg_database WHERE datname='origen'\" | grep -q 1 || createdb -O importador origen"
echo "servidores listos"
