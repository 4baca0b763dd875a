#!/usr/bin/env bash
# Brings up what the service and its tests need on this machine, as root on Debian: installs
# mono-devel and mariadb-server when missing, starts MariaDB, loads src/schema.sql, builds the
# stand-in stubs/LabServices.cs and starts it on 127.0.0.1:8095. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mcs >/dev/null || ! command -v mysqld >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel mariadb-server >/dev/null
fi
mysqladmin ping >/dev/null 2>&1 || service mariadb start
mysql < src/schema.sql
if ! (echo >/dev/tcp/127.0.0.1/8095) 2>/dev/null; then
    mcs -r:System.Web.Extensions -out:stubs/LabServices.exe stubs/LabServices.cs
    # port, messaging API user and password, AuthKey of src/App.config, record of accepted messages
    nohup mono stubs/LabServices.exe 8095 labuser labpass lab-auth-key "$PWD/stubs/sent.txt" >stubs/LabServices.log 2>&1 &
    for i in $(seq 50); do (echo >/dev/tcp/127.0.0.1/8095) 2>/dev/null && break; sleep 0.2; done
fi
