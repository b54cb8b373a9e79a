#!/bin/bash
# Stand-in for Microsoft SQL Server: starts PostgreSQL (if not running), loads schema.sql and runs the TDS
# stand-in in the foreground. Env: WEBDKS_PGDATA (cluster folder, /tmp/webdks-pg), WEBDKS_PGPORT (5433),
# WEBDKS_SQLPORT or $1 (TDS port, 14330).
set -e
here=$(cd "$(dirname "$0")" && pwd)
data=${WEBDKS_PGDATA:-/tmp/webdks-pg}
pgport=${WEBDKS_PGPORT:-5433}
port=${1:-${WEBDKS_SQLPORT:-14330}}
bin=/usr/lib/postgresql/15/bin
pg() { if [ "$(id -u)" = 0 ]; then (cd / && runuser -u postgres -- "$@"); else "$@"; fi; }
if [ ! -f "$data/PG_VERSION" ]; then
    mkdir -p "$data"
    [ "$(id -u)" = 0 ] && chown postgres "$data"
    pg "$bin/initdb" -D "$data" -U postgres -A trust -E UTF8 --locale=C.UTF-8 >/dev/null
fi
pg "$bin/pg_ctl" -D "$data" status >/dev/null 2>&1 ||
    pg "$bin/pg_ctl" -D "$data" -w -l "$data/server.log" -o "-p $pgport -k $data -c listen_addresses=127.0.0.1" start >/dev/null
export PGOPTIONS="-c client_min_messages=warning"
psql="$bin/psql -h 127.0.0.1 -p $pgport -U postgres -v ON_ERROR_STOP=1 -q"
[ "$($psql -d postgres -tAc "select 1 from pg_database where datname = 'webdks'")" = 1 ] || $psql -d postgres -c "create database webdks"
$psql -d webdks -f "$here/schema.sql"
dotnet build "$here/SqlServer.csproj" -c Release -o "$here/bin/run" -v q --nologo >/dev/null
exec dotnet "$here/bin/run/SqlServer.dll" "$port" "Host=127.0.0.1;Port=$pgport;Username=postgres;Database=webdks"
