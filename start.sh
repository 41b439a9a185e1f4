#!/bin/sh
# Builds, then starts the SQL Server stand-in (stubs/tds.py), fastcgi-mono-server4 and nginx on
# 127.0.0.1. DB names the stand-in's SQLite file (made from db/ when missing).
cd "$(dirname "$0")" && make -s || exit 1
trap 'kill 0' INT TERM EXIT
python3 stubs/tds.py 14330 "${DB:-db/budget.db}" &
fastcgi-mono-server4 --applications=/:"$PWD/src" --socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD" -c nginx.conf &
echo "http://127.0.0.1:8080/FrmBgtAdj.aspx?bgsNo=2"
wait
