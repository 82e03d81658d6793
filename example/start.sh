#!/usr/bin/env bash
# Builds the library into the example site's bin/ and serves the site under ASP.NET on Mono
# (mono-fastcgi-server4 on 127.0.0.1:9000) behind nginx on http://127.0.0.1:8080/.
# "start.sh stop" stops both.
set -e
site=$(cd "$(dirname "$0")" && pwd)
run=$site/run
if [ -f "$run/nginx.pid" ]; then nginx -c "$run/nginx.conf" -p "$run" -s stop 2>/dev/null || true; fi
if [ -f "$run/fastcgi.pid" ]; then kill "$(cat "$run/fastcgi.pid")" 2>/dev/null || true; rm -f "$run/fastcgi.pid"; fi
[ "${1:-}" = stop ] && exit 0

dotnet build "$site/../src/Obtarix.Dext5/Obtarix.Dext5.csproj" -nologo -v q -o "$site/bin"
mkdir -p "$run" "$site/temp" "$site/upload"
sed -e "s#@SITE@#$site#g" -e "s#@RUN@#$run#g" "$site/nginx.conf" > "$run/nginx.conf"
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
nginx -c "$run/nginx.conf" -p "$run"
for i in $(seq 1 60); do
    curl -sf -o /dev/null http://127.0.0.1:8080/handler.ashx && break
    sleep 1
done
echo "example site: http://127.0.0.1:8080/handler.ashx"
