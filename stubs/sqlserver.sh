#!/bin/bash
# Runs COMMAND... against the SQL Server stand-in (stubs/SqlServerStandIn, not SQL Server) and a
# throwaway PostgreSQL cluster behind it: installs PostgreSQL when initdb is missing, starts both,
# trusts the stand-in's certificate, exports SAF_SQL_SERVER and SAF_SQL_DATABASE, runs COMMAND,
# stops what it started and exits with COMMAND's status.
# Usage: bash stubs/sqlserver.sh COMMAND...
set -e
here=$(cd "$(dirname "$0")" && pwd)
pgbin() { dirname "$(ls /usr/lib/postgresql/*/bin/initdb 2>/dev/null | sort -V | tail -1)"; }
if [ ! -x "$(pgbin)/initdb" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
bin=$(pgbin)
aspg() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
pgport=${SAF_PG_PORT:-54329}
port=${SAF_SQL_PORT:-14330}
tmp=$(mktemp -d)
chmod 755 "$tmp"
[ "$(id -u)" = 0 ] && chown postgres "$tmp"
cleanup() {
    [ -n "$standin" ] && kill "$standin" 2>/dev/null
    aspg "$bin/pg_ctl" -D "$tmp/data" -m fast stop >/dev/null 2>&1
    rm -rf "$tmp"
}
trap cleanup EXIT
aspg "$bin/initdb" -D "$tmp/data" -A trust -U postgres >/dev/null
aspg "$bin/pg_ctl" -D "$tmp/data" -l "$tmp/data/pg.log" -w -o "-c listen_addresses=127.0.0.1 -p $pgport -k $tmp" start >/dev/null
"$bin/createdb" -h 127.0.0.1 -p "$pgport" -U postgres saf
dotnet build "$here/SqlServerStandIn" -c Release -o "$tmp/standin" -nologo -v q >/dev/null
dotnet "$tmp/standin/SqlServerStandIn.dll" "$port" "Host=127.0.0.1;Port=$pgport;Username=postgres" "$tmp/cert.pem" &
standin=$!
for _ in $(seq 300); do [ -f "$tmp/cert.pem" ] && break; sleep 0.2; done
cat /etc/ssl/certs/ca-certificates.crt "$tmp/cert.pem" > "$tmp/ca.pem" 2>/dev/null || cp "$tmp/cert.pem" "$tmp/ca.pem"
export SSL_CERT_FILE=$tmp/ca.pem SAF_SQL_SERVER=localhost,$port SAF_SQL_DATABASE=saf
set +e
"$@"
