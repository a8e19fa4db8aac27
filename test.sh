#!/usr/bin/env bash
# Starts a throwaway MariaDB server for the mysql tests, runs the tests, and stops the server.
set -u
cd "$(dirname "$0")"

PATH="$PATH:/usr/sbin"
strDir=$(mktemp -d)
iPort=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
strSock="$strDir/mysqld.sock"

mariadb-install-db --no-defaults --user=root --datadir="$strDir/data" --auth-root-authentication-method=socket > "$strDir/install.log" 2>&1 \
    || { cat "$strDir/install.log"; exit 1; }
mariadbd --no-defaults --user=root --datadir="$strDir/data" --socket="$strSock" --port="$iPort" \
    --bind-address=127.0.0.1 --pid-file="$strDir/mysqld.pid" --log-error="$strDir/error.log" &
iPid=$!

for i in $(seq 1 60); do
    mariadb --no-defaults --socket="$strSock" -uroot -e "SELECT 1" > /dev/null 2>&1 && break
    sleep 1
done
mariadb --no-defaults --socket="$strSock" -uroot -e "CREATE USER 'dblib'@'127.0.0.1' IDENTIFIED BY 'dblib_pw'; GRANT ALL ON *.* TO 'dblib'@'127.0.0.1';" \
    || { cat "$strDir/error.log"; kill "$iPid"; exit 1; }

export DBLIB_MYSQL="Server=127.0.0.1;Port=$iPort;Uid=dblib;Pwd=dblib_pw;"
dotnet test tests
iRes=$?

kill "$iPid"
wait "$iPid" 2> /dev/null
rm -rf "$strDir"
exit $iRes
