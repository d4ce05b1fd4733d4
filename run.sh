#!/usr/bin/env bash
# MailManager: installs what is missing, starts PostgreSQL, builds, then tests or starts a part.
#   bash run.sh test      create the database anew, build and run the tests
#   bash run.sh service   start the mail queue service with an SMTP server on 127.0.0.1:2525
#   bash run.sh site      start the SendEmail example at http://127.0.0.1:8080/MailManagement/
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
DATA=/tmp/MailManager

install_packages() {
    local missing=()
    command -v mono >/dev/null || missing+=(mono-complete)
    command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
    /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || missing+=(python3-aiosmtpd)
    command -v nginx >/dev/null || missing+=(nginx-light)
    command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
    command -v curl >/dev/null || missing+=(curl)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

# Starts PostgreSQL; creates the database from src/MailManager.sql when it is missing, or always with "new".
start_database() {
    service postgresql start >/dev/null
    until su postgres -c "pg_isready -q"; do sleep 1; done
    su postgres -c "psql -qtc \"SELECT 1 FROM pg_roles WHERE rolname = 'mailmanager'\"" | grep -q 1 \
        || su postgres -c "psql -qc \"CREATE ROLE mailmanager LOGIN PASSWORD 'mailmanager'\""
    if [ "${1:-}" = new ]; then
        su postgres -c "dropdb --if-exists --force mailmanager"
    fi
    if ! su postgres -c "psql -lqt" | cut -d'|' -f1 | grep -qw mailmanager; then
        su postgres -c "createdb -O mailmanager mailmanager"
        PGPASSWORD=mailmanager psql -q -h localhost -U mailmanager -d mailmanager -v ON_ERROR_STOP=1 -f src/MailManager.sql
    fi
    mkdir -p "$DATA/Attachments" "$DATA/Logs"
}

build() {
    dotnet build service/MailManagerService.csproj -v q -nologo
    dotnet build tests/MailManager.Tests -v q -nologo
    mkdir -p example/bin
    cp src/bin/Debug/net48/*.dll example/bin/
    cp src/UserControl/SendEmail.ascx example/
}

start_site() {
    fastcgi-mono-server4 --socket=tcp:127.0.0.1:9000 --applications=/MailManagement:"$ROOT/example" \
        >"$DATA/Logs/fastcgi.log" 2>&1 &
    nginx -c "$ROOT/example/nginx.conf" -p "$DATA/"
    for _ in $(seq 60); do
        curl -sf -o /dev/null http://127.0.0.1:8080/MailManagement/ && break
        sleep 1
    done
}

stop_site() {
    nginx -c "$ROOT/example/nginx.conf" -p "$DATA/" -s stop 2>/dev/null || true
    pkill -f fastcgi-mono-server4 || true
    while pgrep -f fastcgi-mono-server4 >/dev/null; do sleep 1; done
}

install_packages
case "${1:-}" in
    test)
        start_database new
        build
        stop_site
        start_site
        trap stop_site EXIT
        dotnet test tests/MailManager.Tests --no-build -nologo
        ;;
    service)
        start_database
        build
        /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 &
        trap 'kill $!' EXIT
        cd service/bin/Debug/net48 && mono MailManagerService.exe
        ;;
    site)
        start_database
        build
        stop_site
        start_site
        echo "SendEmail example: http://127.0.0.1:8080/MailManagement/ (Ctrl+C stops it)"
        trap stop_site EXIT
        wait
        ;;
    *)
        echo "usage: bash run.sh test|service|site" >&2
        exit 2
        ;;
esac
