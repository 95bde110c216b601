#!/usr/bin/env bash
# Builds if needed, then starts on 127.0.0.1: the SQL Server stand-in (1433), the JalleDex Web API (8080)
# and D9App (8081), each web app under fastcgi-mono-server4 behind nginx. Stays in the foreground; Ctrl-C stops all.
# RUN_DIR (default .run) holds the logs, the nginx config and the stand-in's data folder.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN_DIR=$(mkdir -p "${RUN_DIR:-.run}" && cd "${RUN_DIR:-.run}" && pwd)
SQL_PORT=${SQL_PORT:-1433}; API_PORT=${API_PORT:-8080}; D9_PORT=${D9_PORT:-8081}
API_FCGI=${API_FCGI:-9080}; D9_FCGI=${D9_FCGI:-9081}
mkdir -p "$RUN_DIR/nginx" "$RUN_DIR/sqldata"

[ "${SKIP_BUILD:-}" = 1 ] || dotnet build Enterprise.sln -nologo -v q -clp:ErrorsOnly

PIDS=()
stop() { trap - INT TERM EXIT; for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap stop INT TERM EXIT

dotnet stubs/SqlServerStandIn/bin/Debug/SqlServerStandIn.dll --port "$SQL_PORT" --data "$RUN_DIR/sqldata" --sql "$ROOT/sql" --erp-port "${ERP_PORT:-8082}" > "$RUN_DIR/sqlserver.log" 2>&1 &
PIDS+=($!)

export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$ROOT/JalleDex/src/JalleDex/" /socket=tcp:127.0.0.1:$API_FCGI /printlog=false > "$RUN_DIR/jalledex.log" 2>&1 &
PIDS+=($!)
fastcgi-mono-server4 /applications=/:"$ROOT/D9App/src/" /socket=tcp:127.0.0.1:$D9_FCGI /printlog=false > "$RUN_DIR/d9app.log" 2>&1 &
PIDS+=($!)

site() { # port, fastcgi port, web root
  cat <<CONF
  server {
    listen 127.0.0.1:$1;
    root $3;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$2;
    }
  }
CONF
}
cat > "$RUN_DIR/nginx/nginx.conf" <<CONF
daemon off;
pid $RUN_DIR/nginx/nginx.pid;
error_log $RUN_DIR/nginx/error.log;
events { worker_connections 256; }
http {
  access_log $RUN_DIR/nginx/access.log;
  client_body_temp_path $RUN_DIR/nginx/body;
  fastcgi_temp_path $RUN_DIR/nginx/fastcgi;
  proxy_temp_path $RUN_DIR/nginx/proxy;
  uwsgi_temp_path $RUN_DIR/nginx/uwsgi;
  scgi_temp_path $RUN_DIR/nginx/scgi;
  client_max_body_size 50m;
  fastcgi_read_timeout 300;
$(site "$API_PORT" "$API_FCGI" "$ROOT/JalleDex/src/JalleDex")
$(site "$D9_PORT" "$D9_FCGI" "$ROOT/D9App/src")
  include $ROOT/stubs/*/nginx-site.conf;
}
CONF
nginx -c "$RUN_DIR/nginx/nginx.conf" -p "$RUN_DIR/nginx" &
PIDS+=($!)

echo "SQL Server stand-in 127.0.0.1:$SQL_PORT, JalleDex http://127.0.0.1:$API_PORT, D9App http://127.0.0.1:$D9_PORT (logs in $RUN_DIR); Ctrl-C stops."
wait -n "${PIDS[@]}" || true
