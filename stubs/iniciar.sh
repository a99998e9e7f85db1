#!/usr/bin/env bash
# Starts the stand-in for the Oracle server: this machine's PostgreSQL (Debian's postgresql,
# installed where it is missing), with the role and the database that the setting DALRAZO_CONEXION
# names (an Npgsql connection string; by default on localhost), and loads oracle.sql and
# cs_lisparam_pkg.sql into it. It can run again.
set -euo pipefail
cd "$(dirname "$0")"

conexion="${DALRAZO_CONEXION:-Host=localhost;Username=dalrazo;Password=dalrazo;Database=dalrazo}"
valor() { tr ';' '\n' <<<"$conexion" | sed -n "s/^[[:space:]]*$1[[:space:]]*=[[:space:]]*//Ip" | head -n 1; }
servidor=$(valor Host); puerto=$(valor Port); usuario=$(valor Username); clave=$(valor Password); bd=$(valor Database)
puerto=${puerto:-5432}

if ! command -v pg_ctlcluster >/dev/null || [ -z "$(ls /etc/postgresql 2>/dev/null)" ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /etc/postgresql | sort -V | tail -n 1)
if ! pg_isready -q; then
    # The machine's image can keep the lock files of a server that no longer runs, naming a process id
    # that another process holds now; pg_ctlcluster would then take the server for running.
    pgrep -x postgres >/dev/null || rm -f "$(pg_lsclusters -h "$version" main | awk '{print $6}')/postmaster.pid" /var/run/postgresql/.s.PGSQL.*
    pg_ctlcluster "$version" main start
fi

runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -v usuario="$usuario" -v clave="$clave" -v bd="$bd" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', :'usuario') WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'usuario') \gexec
SELECT format('ALTER ROLE %I PASSWORD %L', :'usuario', :'clave') \gexec
SELECT format('CREATE DATABASE %I OWNER %I', :'bd', :'usuario') WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = :'bd') \gexec
SQL

PGPASSWORD="$clave" PGOPTIONS="-c client_min_messages=warning" psql -q -h "$servidor" -p "$puerto" -U "$usuario" -d "$bd" -v ON_ERROR_STOP=1 -f oracle.sql -f cs_lisparam_pkg.sql
echo "PostgreSQL en $servidor:$puerto, base de datos $bd: CS_LISPARAM_PKG cargado."
