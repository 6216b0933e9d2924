#!/usr/bin/env bash
# Mailias on this machine: fastcgi-mono-server4 behind nginx, web on http://127.0.0.1:8080/, SMTP on 127.0.0.1:8025.
#   bash run.sh start   builds the site, starts it and makes the first request, so the SMTP listener is up
#   bash run.sh stop    stops it
#   bash run.sh test    starts it, runs the tests in tests/ against it and stops it again
set -eu
cd "$(dirname "$0")"
top=$PWD
run=$top/.run

start() {
  dotnet build src/Mailias.UI.Web.csproj -nologo -v q
  mkdir -p "$run/tmp"
  cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  access_log $run/nginx-access.log;
  client_body_temp_path $run/tmp/body;
  fastcgi_temp_path $run/tmp/fastcgi;
  proxy_temp_path $run/tmp/proxy;
  uwsgi_temp_path $run/tmp/uwsgi;
  scgi_temp_path $run/tmp/scgi;
  server {
    listen 127.0.0.1:8080;
    root $top/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
  fastcgi-mono-server4 /applications=/:"$top/src/" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
  echo $! > "$run/fastcgi.pid"
  nginx -c "$run/nginx.conf" > "$run/nginx.log" 2>&1 &
  for _ in $(seq 120); do
    if curl -sf -o /dev/null http://127.0.0.1:8080/ && (exec 3<>/dev/tcp/127.0.0.1/8025) 2>/dev/null; then
      echo "Mailias is ready: http://127.0.0.1:8080/ and SMTP on 127.0.0.1:8025"
      return
    fi
    sleep 1
  done
  echo "Mailias did not start; see $run/" >&2
  stop
  return 1
}

stop() {
  for pid in "$run/nginx.pid" "$run/fastcgi.pid"; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
    rm -f "$pid"
  done
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  test) start; trap stop EXIT; dotnet test tests -nologo ;;
  *) echo "usage: bash run.sh start|stop|test" >&2; exit 2 ;;
esac
