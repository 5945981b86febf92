#!/usr/bin/env bash
# The web order site on this machine: ./weborder.sh build | start | stop | test
#   start: the SQL Server stand-in, fastcgi-mono-server4 and nginx, all on 127.0.0.1 (database in .run/)
#   test:  a fresh start on a new test database, then the tests against it, then stop
set -euo pipefail
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=$ROOT/.run
SITE=$ROOT/WebOrder
PORT=8080
FASTCGI_PORT=9000
DB_USER=weborder
DB_PASSWORD='WebOrder#2026'
export MONO_IOMAP=all

build() {
    dotnet build "$ROOT/WebOrder.csproj" -nologo -v q
    dotnet build "$ROOT/stubs/WOServicePack/WOServicePack.csproj" -nologo -v q
}

wait_port() {
    for _ in $(seq 1 100); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; then return 0; fi
        sleep 0.2
    done
    echo "nothing answers on 127.0.0.1:$1" >&2
    return 1
}

start() {
    local db=${1:-$RUN/WebOrder.sqlite}
    mkdir -p "$RUN/nginx"
    stop
    [ -f "$SITE/bin/WebOrder.dll" ] || build
    python3 "$ROOT/stubs/sqlserver.py" --ini "$ROOT/WebConfig.ini" --db "$db" --user "$DB_USER" --password "$DB_PASSWORD" \
        --init "$ROOT/Database/WebOrder.sql" "$ROOT/Database/SampleData.sql" > "$RUN/sqlserver.log" 2>&1 &
    echo $! > "$RUN/sqlserver.pid"
    nohup fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FASTCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
    echo $! > "$RUN/fastcgi.pid"
    cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    include /etc/nginx/mime.types;
    access_log $RUN/nginx-access.log;
    client_body_temp_path $RUN/nginx/body;
    fastcgi_temp_path $RUN/nginx/fastcgi;
    proxy_temp_path $RUN/nginx/proxy;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location /crm/ { alias $ROOT/stubs/crm/; }
        location /signin/ { alias $ROOT/stubs/signin/; }
        location / {
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
    nginx -c "$RUN/nginx.conf"
    wait_port 14330 && wait_port $FASTCGI_PORT && wait_port $PORT
    echo "Sign in:       http://127.0.0.1:$PORT/signin/"
    echo "Order page:    http://127.0.0.1:$PORT/OrderPage.aspx"
    echo "Order service: http://127.0.0.1:$PORT/OrderService.svc"
}

stop() {
    [ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null || true
    for name in fastcgi sqlserver; do
        if [ -f "$RUN/$name.pid" ]; then
            kill "$(cat "$RUN/$name.pid")" 2>/dev/null || true
            rm -f "$RUN/$name.pid"
        fi
    done
    pkill -f "fastcgi-mono-server4.exe /applications=/:$SITE" 2>/dev/null || true
    sleep 0.5
}

case "${1:-}" in
    build) build ;;
    start) build; start ;;
    stop) stop ;;
    test)
        build
        rm -f "$RUN/test.sqlite"
        start "$RUN/test.sqlite"
        trap stop EXIT
        dotnet test "$ROOT/tests/WebOrder.Tests/WebOrder.Tests.csproj" -nologo "${@:2}"
        ;;
    *) echo "usage: $0 build|start|stop|test" >&2; exit 2 ;;
esac
