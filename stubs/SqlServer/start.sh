#!/usr/bin/env bash
# Starts the SQL Server stand-in: Debian's PostgreSQL, the service's database (wsfw, with
# 002_talrevel/db/schema.sql) and "master" (with sys.databases), and the TDS listener (TdsServer.cs).
# Installs nothing: .ci/run and the README install postgresql and the .NET SDK. Stop: stubs/SqlServer/stop.sh
set -eu
here=$(cd "$(dirname "$0")" && pwd)
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$ver main" || pg_createcluster "$ver" main >/dev/null
pg_ctlcluster "$ver" main start 2>/dev/null || pg_ctlcluster "$ver" main status >/dev/null
psql() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
psql "-tc \"select 1 from pg_roles where rolname='wsfw'\"" | grep -q 1 || psql "-c \"create role wsfw login createdb password 'wsfw'\""
for db in master wsfw; do
  psql "-tc \"select 1 from pg_database where datname='$db'\"" | grep -q 1 || psql "-c \"create database $db owner wsfw\""
done
export PGPASSWORD=wsfw
command psql -v ON_ERROR_STOP=1 -q -h localhost -U wsfw -d master -c "create schema if not exists sys; create or replace view sys.databases as select datname::text as name from pg_database where not datistemplate"
command psql -v ON_ERROR_STOP=1 -q -h localhost -U wsfw -d wsfw -f "$here/../../002_talrevel/db/schema.sql"
dotnet build "$here/SqlServer.csproj" -nologo -v q >/dev/null
if [ -f /tmp/sqlstandin.pid ] && kill -0 "$(cat /tmp/sqlstandin.pid)" 2>/dev/null; then exit 0; fi
nohup dotnet "$here/bin/Debug/net10.0/SqlServer.dll" >/tmp/sqlstandin.log 2>&1 &
echo $! >/tmp/sqlstandin.pid
for i in $(seq 50); do grep -q Listening /tmp/sqlstandin.log && exit 0; sleep 0.2; done
cat /tmp/sqlstandin.log; exit 1
