#!/bin/bash
# Starts the SQL Server stand-in for MACHINE\PICS: PostgreSQL (Debian's cluster 15/main, run by its
# own OS user postgres), a PostgreSQL role for the current OS user and its database pics_sqlserver,
# then the stand-in (built with dotnet, run in the background, log in /tmp/pics-sqlserver.log).
# Returns once both answer; does nothing more for what already runs. The data lasts across restarts.
set -e
cd "$(dirname "$0")"
ME=$(id -un)
PORT=${PICS_PORT:-1433}

pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
for i in $(seq 60); do pg_isready -q && break; sleep 0.5; done
pg_isready -q || { echo "PostgreSQL does not answer" >&2; exit 1; }

psql_postgres() { su postgres -c "psql -qtAc \"$1\""; }
[ "$(psql_postgres "SELECT 1 FROM pg_roles WHERE rolname = '$ME'")" = 1 ] || psql_postgres "CREATE ROLE \\\"$ME\\\" LOGIN"
[ "$(psql_postgres "SELECT 1 FROM pg_database WHERE datname = 'pics_sqlserver'")" = 1 ] || psql_postgres "CREATE DATABASE pics_sqlserver OWNER \\\"$ME\\\""

answers() { (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; }
if ! answers; then
    dotnet build -c Release -v q -nologo -o bin/standin SqlServer.csproj >/tmp/pics-sqlserver-build.log 2>&1 \
        || { cat /tmp/pics-sqlserver-build.log >&2; exit 1; }
    # sa's password is the one PICSDatabase.GetSecurityInfoSA gives; it is stored on first setup only.
    PICS_PG="Host=/var/run/postgresql;Username=$ME;Database=pics_sqlserver" PICS_PORT=$PORT SA_PASSWORD=SA_PASSWORD_PLACEHOLDER \
        nohup dotnet bin/standin/SqlServer.dll >>/tmp/pics-sqlserver.log 2>&1 </dev/null &
    for i in $(seq 120); do answers && break; sleep 0.5; done
    answers || { echo "SQL Server stand-in does not answer; see /tmp/pics-sqlserver.log" >&2; exit 1; }
fi
echo "SQL Server stand-in answers on port $PORT (instance $(hostname 2>/dev/null || cat /etc/hostname)\\PICS)"
