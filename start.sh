#!/usr/bin/env bash
# Starts the site on http://127.0.0.1:8080: PostgreSQL with the repository database, the build,
# then Mono's ASP.NET FastCGI server behind nginx (Debian's xsp4 4.2 does not start on Mono 6.8:
# it needs Mono.Security.Protocol.Tls, which Mono 6 no longer has).
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v fastcgi-mono-server4 >/dev/null || ! command -v nginx >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mono-fastcgi-server4 nginx-light
fi
bash scripts/db.sh
dotnet build RenmeDor.csproj
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run;
    fastcgi_temp_path $run;
    server {
        listen 127.0.0.1:8080;
        root $PWD/web;
        location / {
            fastcgi_pass 127.0.0.1:9000;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$PWD/web" /socket=tcp:127.0.0.1:9000 &
trap 'kill $!' EXIT
nginx -c "$run/nginx.conf"
