#!/usr/bin/env bash
# Starts PostgreSQL and creates the repository role and database when missing.
set -euo pipefail
pg_ctlcluster 15 main start 2>/dev/null || true
for i in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
as_postgres() { su postgres -c "psql -qtAX -c \"$1\""; }
[ "$(as_postgres "SELECT 1 FROM pg_roles WHERE rolname='renmedor'")" = 1 ] ||
    as_postgres "CREATE ROLE renmedor LOGIN CREATEDB PASSWORD 'renmedor'"
[ "$(as_postgres "SELECT 1 FROM pg_database WHERE datname='renmedor'")" = 1 ] ||
    as_postgres "CREATE DATABASE renmedor OWNER renmedor"
