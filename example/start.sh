#!/usr/bin/env bash
# Builds GridViewNext, puts GridViewNext.dll into the example's bin/ and serves the example on
# http://127.0.0.1:PORT/ with fastcgi-mono-server4 behind nginx, in the foreground; stopping it
# stops both. Usage: example/start.sh [PORT] (8080 unless given; PORT + 1 is the FastCGI port).
set -e
port=${1:-8080}
site=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d)
dotnet build "$site/../src" -nologo -v q -o "$site/bin"
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    server {
        listen 127.0.0.1:$port;
        location / {
            root $site;
            index Default.aspx;
            fastcgi_index Default.aspx;
            fastcgi_pass 127.0.0.1:$((port + 1));
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:$site/ /socket=tcp:127.0.0.1:$((port + 1)) &
fcgi=$!
nginx -c "$run/nginx.conf" &
web=$!
trap 'kill $fcgi $web 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:$port/"
wait -n
