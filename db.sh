#!/bin/sh
# Starts the machine's PostgreSQL 15 and creates the database "backend".
set -e
[ -x /usr/lib/postgresql/15/bin/postgres ] || { apt-get update && apt-get install -y postgresql; }
pg_isready -q || { pkill -9 -x postgres || :; rm -f /var/lib/postgresql/15/main/postmaster.pid /var/run/postgresql/.s.PGSQL.5432*; pg_ctlcluster 15 main start; }
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='backend'\"" | grep -q 1 || su postgres -c "createdb backend"
