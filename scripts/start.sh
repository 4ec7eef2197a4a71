#!/bin/bash
# Starts the whole back end on this machine, in dependency order (run as root after a build).
# Each block below is also the program's own start line (see README).
cd "$(dirname "$0")/.."
ROOT=$(pwd); RUN=$ROOT/run; mkdir -p $RUN/eventlog
export MONO_EVENTLOG_TYPE=local:$RUN/eventlog MONO_IOMAP=all
bin() { echo "$ROOT/$1/bin/Debug/net48"; }
service() { mono-service -l:$RUN/$1.lock -d:$(bin $2) $(bin $2)/$3; }

# MariaDB (LiveData's database)
install -d -o mysql -g mysql /run/mysqld
if ! mariadb-admin ping >/dev/null 2>&1; then
  mariadbd --user=mysql --bind-address=127.0.0.1 > $RUN/mariadb.log 2>&1 &
  echo $! > $RUN/mariadb.pid
fi
for i in $(seq 30); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
mariadb < DRANOTRA.Kernel.LiveData.DAL/LiveData.sql

# LiveData (020): /livedataauth 8105, /livedatapicture 8106, /stats 8107
service livedata DRANOTRA.Kernel.LiveData.LiveDataService DRANOTRA.Kernel.LiveData.LiveDataService.exe

# AD authentication (004): /authentication 8101
service adauth DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService DRANOTRA.Kernel.AD.Authentication.ADAuthenticationService.exe

# AD search (001): /search 8102
service adsearch DRANOTRA.Kernel.AD.Search.ADSearchService DRANOTRA.Kernel.AD.Search.ADSearchService.exe

# Calendar (011): /calendar 8103
service calendar DRANOTRA.Kernel.Calendar.CalService DRANOTRA.Kernel.Calendar.CalService.exe

# Chat (014): /chat 8104
service chat DRANOTRA.Kernel.Chat.LPChatService DRANOTRA.Kernel.Chat.LPChatService.exe

# MPN host (006): /mpn/Service.svc 8108
service mpn DRANOTRA.FrontEnd.MPN.Service DRANOTRA.FrontEnd.MPN.Service.exe

# Push receiver (stubs/): prints what it is sent
mono $(bin stubs/PushReceiver)/PushReceiver.exe http://localhost:8109/ > $RUN/pushreceiver.log 2>&1 &
echo $! > $RUN/pushreceiver.pid

# Photo copier (009)
service photocopier DRANOTRA.Kernel.AD.Photos.PhotoService DRANOTRA.Kernel.AD.Photos.PhotoService.exe

# Front end (007): http://localhost:8080/
# The site (Global.asax, Web.config, log4net.config, bin/) is assembled from the build output;
# fastcgi-mono-server4 serves it on 127.0.0.1:8090 and nginx (own pid/log/temp paths in run/) passes
# 8080 to it. The first request compiles Global.asax (some seconds).
F=$(bin DRANOTRA.FrontEnd.Service); rm -rf $RUN/frontend; mkdir -p $RUN/frontend/bin
cp $F/*.dll $RUN/frontend/bin/; cp $F/Global.asax $F/Web.config $F/log4net.config $RUN/frontend/
nohup fastcgi-mono-server4 /applications=/:$RUN/frontend /socket=tcp:127.0.0.1:8090 > $RUN/fastcgi.log 2>&1 &
echo $! > $RUN/frontend.pid
nginx -p $RUN/ -c $F/nginx.conf -e $RUN/nginx-error.log
