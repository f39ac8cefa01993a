#!/usr/bin/env bash
# Starts the database the programs use in SQL Server's place: MariaDB on a data folder of its own
# (run/mariadb), the database db_ControlManager created from db/schema/*.sql (name order) when it does
# not exist yet, and stubs/SqlServerStandIn (the SQL Server stand-in, a TDS endpoint handing on to
# MariaDB) in the background. Writes the unixODBC/FreeTDS DSN files under run/odbc. Re-runnable: a
# MariaDB already running on this data folder is kept with its data and the stand-in restarted.
# Option: --reload drops db_ControlManager and loads the schema anew (scripts/test.sh uses it).
# Settings (environment): SQLSTANDIN_PORT (14330), MARIADB_PORT (13306), MARIADB_DIR (run/mariadb),
# SQLSTANDIN_PASSWORD (password of the sa login), ODBCSYSINI/ODBCINI (run/odbc).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
SQLSTANDIN_PORT="${SQLSTANDIN_PORT:-14330}"
MARIADB_PORT="${MARIADB_PORT:-13306}"
MARIADB_DIR="${MARIADB_DIR:-$ROOT/run/mariadb}"
SQLSTANDIN_PASSWORD="${SQLSTANDIN_PASSWORD:-CmSa_2026}"
ODBCSYSINI="${ODBCSYSINI:-$ROOT/run/odbc}"
ODBCINI="${ODBCINI:-$ODBCSYSINI/odbc.ini}"
DB_NAME=db_ControlManager
SOCK="$MARIADB_DIR/mysqld.sock"
mkdir -p "$MARIADB_DIR" "$ROOT/run"

wait_port() { # port seconds
    for _ in $(seq 1 $(( $2 * 5 ))); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    return 1
}
alive() { [ -f "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }

# --- MariaDB ------------------------------------------------------------------------------------
MYSQLD="$(command -v mariadbd || command -v mysqld || echo /usr/sbin/mariadbd)"
[ -x "$MYSQLD" ] || MYSQLD=/usr/sbin/mysqld
if [ ! -d "$MARIADB_DIR/data/mysql" ]; then
    mariadb-install-db --no-defaults --user="$(id -un)" --datadir="$MARIADB_DIR/data" \
        --auth-root-authentication-method=socket --skip-test-db >"$MARIADB_DIR/install.log" 2>&1
fi
if ! alive "$MARIADB_DIR/mysqld.pid"; then
    "$MYSQLD" --no-defaults --user="$(id -un)" --datadir="$MARIADB_DIR/data" --socket="$SOCK" \
        --port="$MARIADB_PORT" --bind-address=127.0.0.1 --pid-file="$MARIADB_DIR/mysqld.pid" \
        --log-error="$MARIADB_DIR/mysqld.err" --lower-case-table-names=1 \
        --sql-mode=ANSI_QUOTES,NO_BACKSLASH_ESCAPES,STRICT_TRANS_TABLES,NO_ENGINE_SUBSTITUTION \
        --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci \
        --default-storage-engine=InnoDB --skip-log-bin --innodb-buffer-pool-size=64M \
        --innodb-flush-log-at-trx-commit=2 >/dev/null 2>&1 &
    for _ in $(seq 1 150); do
        [ -S "$SOCK" ] && mariadb --no-defaults -S "$SOCK" -uroot -e 'SELECT 1' >/dev/null 2>&1 && break
        sleep 0.2
    done
fi
mysql_root() { mariadb --no-defaults -S "$SOCK" -uroot "$@"; }
mysql_root -e 'SELECT 1' >/dev/null || { echo "MariaDB did not start, see $MARIADB_DIR/mysqld.err" >&2; exit 1; }

# The sa login the programs use: a MariaDB user the stand-in logs in as.
mysql_root <<SQL
CREATE USER IF NOT EXISTS 'sa'@'localhost' IDENTIFIED BY '$SQLSTANDIN_PASSWORD';
CREATE USER IF NOT EXISTS 'sa'@'127.0.0.1' IDENTIFIED BY '$SQLSTANDIN_PASSWORD';
ALTER USER 'sa'@'localhost' IDENTIFIED BY '$SQLSTANDIN_PASSWORD';
ALTER USER 'sa'@'127.0.0.1' IDENTIFIED BY '$SQLSTANDIN_PASSWORD';
GRANT ALL PRIVILEGES ON *.* TO 'sa'@'localhost' WITH GRANT OPTION;
GRANT ALL PRIVILEGES ON *.* TO 'sa'@'127.0.0.1' WITH GRANT OPTION;
SQL
if [ "${1:-}" = --reload ] || [ -z "$(mysql_root -N -e "SHOW DATABASES LIKE '$DB_NAME'")" ]; then
    mysql_root -e "DROP DATABASE IF EXISTS $DB_NAME; CREATE DATABASE $DB_NAME"
    for f in "$ROOT"/db/schema/*.sql; do
        [ -e "$f" ] || continue
        mysql_root "$DB_NAME" <"$f" || { mysql_root -e "DROP DATABASE $DB_NAME"; echo "schema file failed: $f" >&2; exit 1; }
    done
fi

# --- unixODBC / FreeTDS DSN ---------------------------------------------------------------------
TDSODBC="$(ls /usr/lib/*/odbc/libtdsodbc.so 2>/dev/null | head -n1 || true)"
mkdir -p "$ODBCSYSINI" "$(dirname "$ODBCINI")"
cat >"$ODBCSYSINI/odbcinst.ini" <<EOF
[FreeTDS]
Description = FreeTDS (TDS) driver
Driver = ${TDSODBC:-libtdsodbc.so}
EOF
cat >"$ODBCINI" <<EOF
[$DB_NAME]
Description = db_ControlManager through the SQL Server stand-in
Driver = FreeTDS
Server = 127.0.0.1
Port = $SQLSTANDIN_PORT
Database = $DB_NAME
TDS_Version = 7.4
ClientCharset = UTF-8
EOF
[ "$ODBCINI" = "$ODBCSYSINI/odbc.ini" ] || cp "$ODBCINI" "$ODBCSYSINI/odbc.ini"

# --- the SQL Server stand-in ---------------------------------------------------------------------
STANDIN="$ROOT/stubs/SqlServerStandIn"
DLL="$STANDIN/bin/SqlServerStandIn.dll"
[ -f "$DLL" ] || bash "$STANDIN/build.sh"
PIDFILE="$ROOT/run/sqlstandin-$SQLSTANDIN_PORT.pid"
if alive "$PIDFILE"; then kill "$(cat "$PIDFILE")"; sleep 0.5; fi
SQLSTANDIN_PORT="$SQLSTANDIN_PORT" MARIADB_PORT="$MARIADB_PORT" \
    nohup dotnet "$DLL" >"$ROOT/run/sqlstandin-$SQLSTANDIN_PORT.log" 2>&1 &
echo $! >"$PIDFILE"
wait_port "$SQLSTANDIN_PORT" 30 || { echo "stand-in did not start, see run/sqlstandin-$SQLSTANDIN_PORT.log" >&2; exit 1; }
echo "SQL Server stand-in on 127.0.0.1,$SQLSTANDIN_PORT -> MariaDB 127.0.0.1:$MARIADB_PORT ($DB_NAME); DSN $DB_NAME in $ODBCINI"
