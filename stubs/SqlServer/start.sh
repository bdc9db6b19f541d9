#!/usr/bin/env bash
# Starts the SQL Server stand-in: Debian's PostgreSQL, the service's database (wsfw, with
# WebServerFarmWatchSvc/db/schema.sql) and "master" (with sys.databases), a Kerberos realm on this machine (Debian's
# krb5-kdc) with this user's ticket, which Integrated Security=True logins need, and the TDS listener.
# Installs nothing: .ci/run and the README install postgresql, krb5-kdc, krb5-user and the .NET SDK.
# Stop: stubs/SqlServer/stop.sh
set -eu
here=$(cd "$(dirname "$0")" && pwd)
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$ver main" || pg_createcluster "$ver" main >/dev/null
pg_ctlcluster "$ver" main start >/dev/null 2>&1 || pg_ctlcluster "$ver" main status >/dev/null
psql() { su postgres -c "psql -v ON_ERROR_STOP=1 -q $*"; }
psql "-tc \"select 1 from pg_roles where rolname='wsfw'\"" | grep -q 1 || psql "-c \"create role wsfw login createdb password 'wsfw'\""
for db in master wsfw; do
  psql "-tc \"select 1 from pg_database where datname='$db'\"" | grep -q 1 || psql "-c \"create database $db owner wsfw\""
done
export PGPASSWORD=wsfw PGOPTIONS="-c client_min_messages=warning"
command psql -v ON_ERROR_STOP=1 -q -o /dev/null -h localhost -U wsfw -d master -c "create schema if not exists sys; create or replace view sys.databases as select datname::text as name from pg_database where not datistemplate"
command psql -v ON_ERROR_STOP=1 -q -o /dev/null -h localhost -U wsfw -d wsfw -f "$here/../../WebServerFarmWatchSvc/db/schema.sql"
# Kerberos: realm WSFW.LOCAL, its KDC on this machine, the SQL Server service principals of this machine's names
host=$(hostname)
[ -f /etc/krb5.conf.orig ] || cp /etc/krb5.conf /etc/krb5.conf.orig 2>/dev/null || true
cat > /etc/krb5.conf <<KRB
[libdefaults]
  default_realm = WSFW.LOCAL
  dns_canonicalize_hostname = false
  rdns = false
  dns_lookup_kdc = false
  dns_lookup_realm = false
[realms]
  WSFW.LOCAL = {
    kdc = localhost
  }
[domain_realm]
  $host = WSFW.LOCAL
  localhost = WSFW.LOCAL
KRB
[ -f /var/lib/krb5kdc/principal ] || kdb5_util create -r WSFW.LOCAL -s -P "$(head -c 12 /dev/urandom | base64)" >/dev/null
for spn in wsfw MSSQLSvc/$host MSSQLSvc/$host:1433 MSSQLSvc/$host:sqlexpress MSSQLSvc/localhost MSSQLSvc/localhost:1433 MSSQLSvc/localhost:sqlexpress; do
  kadmin.local -q "getprinc $spn" 2>/dev/null | grep -q Principal || kadmin.local -q "addprinc -randkey $spn" >/dev/null 2>&1
done
kadmin.local -q "cpw -pw wsfw wsfw" >/dev/null
pgrep -x krb5kdc >/dev/null || krb5kdc
echo wsfw | kinit wsfw >/dev/null
dotnet build "$here/SqlServer.csproj" -nologo -v q >/dev/null
if [ -f /tmp/sqlstandin.pid ] && kill -0 "$(cat /tmp/sqlstandin.pid)" 2>/dev/null; then exit 0; fi
nohup dotnet "$here/bin/Debug/net10.0/SqlServer.dll" >/tmp/sqlstandin.log 2>&1 &
echo $! >/tmp/sqlstandin.pid
for i in $(seq 50); do grep -q Listening /tmp/sqlstandin.log && exit 0; sleep 0.2; done
cat /tmp/sqlstandin.log; exit 1
