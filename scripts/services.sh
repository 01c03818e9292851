# Sourced by test.sh and start.sh: starts, on loopback only, the servers that stand in for the
# application server's hosts, and stops the ones it started.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
PG_STARTED=""
POP3_STARTED=""

# The Debian PostgreSQL 15 cluster "main" (it listens on localhost only), with the scheduler's role.
start_postgres() {
    pg_lsclusters -h | grep -q '^15 main' || pg_createcluster 15 main >/dev/null
    if ! pg_lsclusters -h | awk '$1 == 15 && $2 == "main" { print $4 }' | grep -q online; then
        pg_ctlcluster 15 main start </dev/null >/dev/null 2>&1
        PG_STARTED=1
    fi
    runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -c \
        "DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'wrench') THEN CREATE ROLE wrench LOGIN PASSWORD 'wrench'; END IF; END \$\$"
}

# Creates database $1 with the schema and the SQL Server functions; $2 = keep keeps an existing one.
create_database() {
    if [ "${2:-}" = keep ] && runuser -u postgres -- psql -tAc "SELECT 1 FROM pg_database WHERE datname = '$1'" | grep -q 1; then
        return
    fi
    runuser -u postgres -- dropdb --if-exists "$1"
    runuser -u postgres -- createdb -O wrench "$1"
    PGPASSWORD=wrench psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U wrench -d "$1" \
        -f "$ROOT/db/schema.sql" -f "$ROOT/stubs/db/functions.sql" >/dev/null
}

# Dovecot's POP3 service on 127.0.0.1:1110 (scripts/pop3), with an empty maildir for each user.
start_pop3() {
    dovecot -c "$ROOT/scripts/pop3/dovecot.conf" stop 2>/dev/null || true
    mkdir -p /tmp/wrench-pop3/run /tmp/wrench-pop3/state
    cp "$ROOT/scripts/pop3/users" /tmp/wrench-pop3/users
    for user in $(cut -d: -f1 "$ROOT/scripts/pop3/users"); do
        mkdir -p /tmp/wrench-pop3/mail/"$user"/Maildir/{new,cur,tmp}
    done
    chmod -R a+rwX /tmp/wrench-pop3/mail
    dovecot -c "$ROOT/scripts/pop3/dovecot.conf" </dev/null >/dev/null 2>&1
    POP3_STARTED=1
}

stop_services() {
    if [ -n "$PG_STARTED" ]; then pg_ctlcluster 15 main stop; fi
    if [ -n "$POP3_STARTED" ]; then dovecot -c "$ROOT/scripts/pop3/dovecot.conf" stop; fi
}
