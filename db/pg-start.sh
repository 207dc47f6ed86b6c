#!/usr/bin/env bash
# Starts a private PostgreSQL cluster on 127.0.0.1:55432 (data in a temp folder, run as the
# postgres user because initdb refuses root), creates database hosfees and loads db/hosfees.sql.
# Idempotent: a running cluster is reused and the schema is loaded again (it drops and recreates).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
PORT="${PGPORT_HOSFEES:-55432}"
DATA="${HOSFEES_PGDATA:-/tmp/hosfees-pg}"
BIN="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"
as_pg() { if [ "$(id -u)" = 0 ]; then su postgres -s /bin/bash -c "$*"; else bash -c "$*"; fi; }
if [ ! -s "$DATA/PG_VERSION" ]; then
  mkdir -p "$DATA"; [ "$(id -u)" = 0 ] && chown postgres "$DATA"
  as_pg "'$BIN/initdb' -D '$DATA' -U postgres -A trust -E UTF8 --locale=C.UTF-8 >/dev/null"
fi
if ! as_pg "'$BIN/pg_ctl' -D '$DATA' status >/dev/null 2>&1"; then
  as_pg "'$BIN/pg_ctl' -D '$DATA' -l '$DATA/log' -w -o \"-p $PORT -k /tmp -c listen_addresses=127.0.0.1\" start >/dev/null"
fi
PSQL=("$BIN/psql" -h 127.0.0.1 -p "$PORT" -U postgres -v ON_ERROR_STOP=1 -q)
"${PSQL[@]}" -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname='hosfees'" | grep -q 1 \
  || "${PSQL[@]}" -d postgres -c "CREATE DATABASE hosfees"
"${PSQL[@]}" -d hosfees -f "$here/hosfees.sql" >/dev/null
echo "PostgreSQL ready: Host=127.0.0.1;Port=$PORT;Username=postgres;Database=hosfees"
