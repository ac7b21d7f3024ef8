#!/usr/bin/env bash
# Stand-in for SQL Server: installs PostgreSQL from Debian's packages when it is missing, starts a
# server on 127.0.0.1, port $PGPORT (5433), and creates the database that $1 names (datamax)
# afresh from stubs/dialect.sql and db/schema.sql. Its connection string:
#   Host=127.0.0.1;Port=5433;Username=postgres;Database=<name>
set -euo pipefail
db=${1:-datamax}
port=${PGPORT:-5433}
data=${PGDATA:-/tmp/datamax-pg}
top=$(cd "$(dirname "$0")/.." && pwd)
if ! ls -d /usr/lib/postgresql/*/bin >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
# The server won't run as root.
as=()
if [ "$(id -u)" = 0 ]; then as=(runuser -u postgres --); fi
cd /tmp
if ! "${as[@]}" "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1; then
  if [ ! -f "$data/PG_VERSION" ]; then
    mkdir -p "$data"
    if [ "$(id -u)" = 0 ]; then chown postgres "$data"; fi
    "${as[@]}" "$bin/initdb" -D "$data" -U postgres --auth=trust >/dev/null
  fi
  "${as[@]}" "$bin/pg_ctl" -D "$data" -l "$data/server.log" -o "-h 127.0.0.1 -p $port -k /tmp" -w start >/dev/null
fi
psql=(env PGOPTIONS=--client-min-messages=warning psql -h 127.0.0.1 -p "$port" -U postgres -v ON_ERROR_STOP=1 -q)
"${psql[@]}" -d postgres -c "DROP DATABASE IF EXISTS $db WITH (FORCE)" -c "CREATE DATABASE $db"
"${psql[@]}" -d "$db" -f "$top/stubs/dialect.sql" -f "$top/db/schema.sql"
echo "database $db ready: Host=127.0.0.1;Port=$port;Username=postgres;Database=$db"
