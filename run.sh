#!/usr/bin/env bash
# Builds the API and serves it on http://127.0.0.1:8080 (nginx -> fastcgi-mono-server4) with the
# stand-ins from stubs/ for SQL Server and the Interswitch services. Ctrl-C stops everything.
# `bash run.sh test` does the same on a new database file, runs the tests, then stops everything.
set -e
cd "$(dirname "$0")"
RUN=$PWD/.run
DB=$RUN/safetoken.db
mkdir -p "$RUN"
if [ "$1" = test ]; then DB=$RUN/test.db; rm -f "$DB"; fi
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/Web.config; }

dotnet build src -nologo -v q
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:8080;
    root $PWD/src;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF

PIDS=()
trap 'kill "${PIDS[@]}" 2>/dev/null || true' EXIT
trap 'exit 130' INT TERM
python3 stubs/tds.py 14330 "$DB" src/Schema.sql > "$RUN/tds.log" 2>&1 & PIDS+=($!)
python3 stubs/interswitch.py 8091 "${CLIENT_ID:-$(setting ClientId)}" "${CLIENT_SECRET:-$(setting ClientSecret)}" > "$RUN/interswitch.log" 2>&1 & PIDS+=($!)
fastcgi-mono-server4 --socket=tcp:127.0.0.1:9000 --applications=/:"$PWD/src" > "$RUN/fastcgi.log" 2>&1 & PIDS+=($!)
nginx -c "$RUN/nginx.conf" & PIDS+=($!)
for i in $(seq 120); do
  curl -sf -o /dev/null http://127.0.0.1:8080/swagger/docs/v1 && break
  sleep 1
done

if [ "$1" = test ]; then
  dotnet test tests -nologo
else
  echo "API on http://127.0.0.1:8080/ (docs: /swagger/ui/index). Ctrl-C stops it."
  wait
fi
