#!/usr/bin/env bash
# Starts WebDKS on this machine: PostgreSQL and the SQL Server stand-in (stubs/SqlServer),
# fastcgi-mono-server4 with the site and nginx in front of it on 127.0.0.1:$WEBDKS_PORT.
# Stays until interrupted, then ends what it started.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/.." && pwd)
site="$here/site"
port=${WEBDKS_PORT:-8080}
fcgi=${WEBDKS_FCGI_PORT:-9000}
run=${WEBDKS_RUN:-/tmp/webdks-run}
mkdir -p "$run/tmp" "$site"/{TEMP/DATA/SESSIONS,TEMP/Report,TEMP/Protocols,LOGS,DBF,Maps,bin,eod,out,ks_scripts,new_rep}
# the folders the code names in two or three cases (temp\data\sessions, dbf, logs, Logs, maps) are one folder, as on Windows
for l in temp:TEMP logs:LOGS Logs:LOGS dbf:DBF maps:Maps TEMP/data:DATA TEMP/report:Report TEMP/protocols:Protocols TEMP/DATA/sessions:SESSIONS; do
    [ -e "$site/${l%%:*}" ] || ln -s "${l#*:}" "$site/${l%%:*}"
done
export TMPDIR="$run/tmp"    # ASP.NET's compiled pages of this run
pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap cleanup EXIT INT TERM

[ -f "$site/bin/WebDKS.dll" ] || dotnet build "$root/WebDKS/WebDKS.csproj" -v q -nologo

sqlport=${WEBDKS_SQLPORT:-14330}
if ! (echo > /dev/tcp/127.0.0.1/$sqlport) 2>/dev/null; then
    "$root/stubs/SqlServer/run.sh" > "$run/sqlserver.log" 2>&1 &
    pids+=($!)
    for i in $(seq 1 120); do (echo > /dev/tcp/127.0.0.1/$sqlport) 2>/dev/null && break; sleep 1; done
fi

# Windows programs the pages start (arj32) come from stubs/Windows; Mono's OleDbConnection throws from its
# finalizer ("not implemented"), which must not end the server: the legacy unhandled-exception policy;
# the code's Windows paths (TEMP\\DATA\SESSIONS\<id>, \DBF\<id>\) are nested folders here as there: MONO_IOMAP
sed 's|</configuration>|<legacyUnhandledExceptionPolicy enabled="1"/></configuration>|' /etc/mono/config > "$run/mono.config"
PATH="$root/stubs/Windows:$PATH" MONO_CONFIG="$run/mono.config" MONO_IOMAP=all \
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$fcgi /loglevels=Standard > "$run/fastcgi.log" 2>&1 &
pids+=($!)

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
    include /etc/nginx/mime.types;
    access_log $run/nginx-access.log;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    client_max_body_size 100m;
    server {
        listen 127.0.0.1:$port;
        root $site;
        charset utf-8;
        location = / { return 302 /Default.aspx; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:$fcgi;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" -g 'daemon off;' &
pids+=($!)

echo "WebDKS: http://127.0.0.1:$port/login.aspx"
wait -n "${pids[@]}"
