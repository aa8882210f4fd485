#!/usr/bin/env bash
# Builds the MailDrop site, lays it out (MailDrop.asmx, Web.config, bin) under obj/site and serves it
# on 127.0.0.1:$PORT with fastcgi-mono-server4 behind nginx, until Ctrl+C.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
PORT=${PORT:-8090}
FCGI_PORT=${FCGI_PORT:-9090}

missing=""
command -v fastcgi-mono-server4 >/dev/null || missing="$missing mono-fastcgi-server4"
command -v nginx >/dev/null || [ -x /usr/sbin/nginx ] || missing="$missing nginx-light"
if [ -n "$missing" ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

dotnet build "$here/MailRoomSite.csproj"

site=$here/obj/site
run=$here/obj/nginx
rm -rf "$site" "$run"
mkdir -p "$site/bin" "$site/App_Data" "$run"
cp "$here/../../003_Common/src/MailRoomApp/MailDrop/MailDrop.asmx" "$here/Web.config" "$site/"
cp "$here"/bin/Debug/net48/*.dll "$site/bin/"

cat > "$run/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
	access_log $run/access.log;
	client_body_temp_path $run/body;
	fastcgi_temp_path $run/fastcgi;
	proxy_temp_path $run/proxy;
	uwsgi_temp_path $run/uwsgi;
	scgi_temp_path $run/scgi;
	server {
		listen 127.0.0.1:$PORT;
		root $site;
		location / {
			fastcgi_pass 127.0.0.1:$FCGI_PORT;
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
		}
	}
}
CONF

fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:$FCGI_PORT &
fcgi=$!
/usr/sbin/nginx -c "$run/nginx.conf" &
web=$!
trap 'kill $fcgi $web 2>/dev/null' EXIT INT TERM
echo "MailDrop served at http://127.0.0.1:$PORT/MailDrop.asmx (App_Data: $site/App_Data)"
wait
