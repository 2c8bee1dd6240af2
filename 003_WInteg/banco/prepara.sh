#!/usr/bin/env bash
# Prepares the store database for WInteg's runs and tests, on Debian's firebird3.0-server:
# starts the server on loopback, sets SYSDBA's password to the text of Boleto's connection
# string, recreates ATMALOJA.FDB from schema.sql and exemplo.sql in the server's data folder,
# and writes C:/ATMALOJA/001/ATWCFG.INI below the folder given (default: the current one), which
# Mono reads for C:\ATMALOJA\001\ATWCFG.INI with MONO_IOMAP=all.
set -euo pipefail
aqui="$(cd "$(dirname "$0")" && pwd)"
destino="${1:-.}"
senha='<DB_PASSWORD>'
dados=/var/lib/firebird/3.0/data/
banco="${dados}ATMALOJA.FDB"

pgrep -x firebird >/dev/null || /etc/init.d/firebird3.0 start >/dev/null
for i in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break; sleep 0.2; done

# The password is right when a scratch database can be created with it; else it is still the one
# Debian's package generated, which replaces it.
rm -f "${dados}senha.fdb"
if ! echo "create database 'localhost:${dados}senha.fdb' user 'SYSDBA' password '$senha';" | isql-fb -q 2>/dev/null; then
    . /etc/firebird/3.0/SYSDBA.password
    rm -f "${dados}senha.fdb"
    echo "create database 'localhost:${dados}senha.fdb' user 'SYSDBA' password '$ISC_PASSWORD'; alter user SYSDBA password '$senha'; commit;" | isql-fb -q
fi
rm -f "${dados}senha.fdb"

rm -f "$banco"
{ echo "create database 'localhost:$banco' user 'SYSDBA' password '$senha';"; cat "$aqui/schema.sql" "$aqui/exemplo.sql"; } | isql-fb -q -bail

mkdir -p "$destino/C:/ATMALOJA/001"
printf '[SERVIDOR]\r\nNOME=localhost\r\nPATH=%s\r\n' "$dados" > "$destino/C:/ATMALOJA/001/ATWCFG.INI"
echo "ATMALOJA.FDB pronto em $banco"
