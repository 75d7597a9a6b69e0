#!/usr/bin/env bash
# Serves the example site (examples/) with Mono's FastCGI server behind nginx on 127.0.0.1:PORT
# (first argument, 8080 when omitted) until stopped. Build the solution first; its assemblies and
# the native database engine are copied into examples/bin.
set -euo pipefail
cd "$(dirname "$0")"
port=${1:-8080}
site=$PWD/examples
run=${TMPDIR:-/tmp}/license-example-$port
mkdir -p "$site/bin" "$site/App_Data" "$run"
cp 001_CaldeRix/bin/Debug/net48/* "$site/bin/"
cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 64; }
http {
  access_log off;
  client_body_temp_path $run/body;
  fastcgi_temp_path $run/fastcgi;
  proxy_temp_path $run/proxy;
  uwsgi_temp_path $run/uwsgi;
  scgi_temp_path $run/scgi;
  server {
    listen 127.0.0.1:$port;
    root $site;
    index Default.aspx;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_index Default.aspx;
      fastcgi_param SCRIPT_FILENAME $site\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$((port + 1));
    }
  }
}
CONF
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$((port + 1)) > "$run/fastcgi.log" 2>&1 &
fcgi=$!
nginx -c "$run/nginx.conf" -g 'daemon off;' &
web=$!
trap 'kill $web $fcgi 2>/dev/null' EXIT
echo "Serving http://127.0.0.1:$port/"
wait
