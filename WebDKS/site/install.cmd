#!/bin/sh
# install.cmd <имя сайта>: регистрирует сайт из этой папки на веб-сервере nginx: сервер <имя сайта>
# на 127.0.0.1:$WEBDKS_PORT (8080), запросы - в fastcgi-mono-server4 на 127.0.0.1:$WEBDKS_FCGI_PORT (9000).
c=${WEBDKS_NGINX_SITES:-/etc/nginx/sites-enabled}/$1
cat > "$c" <<E
server {
    listen 127.0.0.1:${WEBDKS_PORT:-8080};
    server_name $1;
    root $PWD;
    charset utf-8;
    location / {
        include /etc/nginx/fastcgi_params;
        fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        fastcgi_param PATH_INFO "";
        fastcgi_pass 127.0.0.1:${WEBDKS_FCGI_PORT:-9000};
    }
}
E
echo "$1: $c"
