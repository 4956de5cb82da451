#!/usr/bin/env bash
# Installs what the stand-ins run on when it is missing (Debian's iputils-ping for stubs/cmd.exe and
# mariadb-server), then starts the SMS gateway's database stand-in: MariaDB in the background on
# 127.0.0.1:3306, loaded with stubs/sms-gateway.sql. Running it again does no harm.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v ping >/dev/null || ! command -v mariadbd >/dev/null; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq iputils-ping mariadb-server >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  setsid mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 </dev/null >/tmp/mariadbd.log 2>&1 &
  for i in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb < sms-gateway.sql
