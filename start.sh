#!/usr/bin/env bash
# Запускает сервис на 127.0.0.1: nginx на порту PORT передает запросы fastcgi-mono-server4 на порту PORT+1.
# Использование: ./start.sh [порт, по умолчанию 8080] [корень сайта, по умолчанию src/]
set -eu
port=${1:-8080}
root=$(cd "${2:-$(dirname "$0")/src}" && pwd)
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
user root;
pid $run/nginx.pid;
events {}
http {
    access_log off;
    client_max_body_size 0;
    server {
        listen 127.0.0.1:$port;
        root $root;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$((port + 1));
        }
    }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root" /socket=tcp:127.0.0.1:$((port + 1)) &
pids=$!
nginx -e "$run/error.log" -c "$run/nginx.conf" -g 'daemon off;' &
pids="$pids $!"
trap 'kill $pids 2>/dev/null; rm -rf "$run"' EXIT
trap 'exit' INT TERM
wait
