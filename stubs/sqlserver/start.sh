#!/usr/bin/env bash
# Starts what stands in for Microsoft SQL Server here: MariaDB (installed when missing) with the
# DairyPro database and db/*.sql loaded, and the TDS stand-in on 127.0.0.1:1433 in front of it.
# Safe to run again: it starts only what is not running and reloads db/*.sql.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)

if ! command -v mariadbd >/dev/null; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (setsid mariadbd-safe >/dev/null 2>&1 &)
  for _ in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi

mariadb -e "CREATE DATABASE IF NOT EXISTS DairyPro;
  CREATE USER IF NOT EXISTS 'dairypro'@'localhost' IDENTIFIED BY 'dairypro';
  CREATE USER IF NOT EXISTS 'dairypro'@'127.0.0.1' IDENTIFIED BY 'dairypro';
  GRANT ALL ON DairyPro.* TO 'dairypro'@'localhost';
  GRANT ALL ON DairyPro.* TO 'dairypro'@'127.0.0.1';"
for f in "$root"/db/*.sql; do mariadb DairyPro < "$f"; done

if ! (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; then
  dotnet build "$here/SqlServerStandIn.csproj" -c Release -o "$here/bin/out" -v q -nologo
  (setsid dotnet "$here/bin/out/SqlServerStandIn.dll" >/tmp/sqlserver-standin.log 2>&1 &)
  for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null && break; sleep 1; done
fi
(exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null || { cat /tmp/sqlserver-standin.log; exit 1; }
echo "MariaDB and the SQL Server stand-in are up."
