#!/usr/bin/env bash
# Installs the npm stand-ins (s3rver) once and builds the native stand-ins with gcc: the
# modem-line shim of the serial device stand-in and the wlanapi.dll stand-in (libwlanapi.so).
set -e
here=$(cd "$(dirname "$0")" && pwd)
[ -d "$here/node_modules" ] || (cd "$here" && npm ci --silent)
gcc -shared -fPIC -O2 -o "$here/serial/modemlines.so" "$here/serial/modemlines.c" -ldl
gcc -shared -fPIC -O2 -o "$here/wlanapi/libwlanapi.so" "$here/wlanapi/wlanapi.c"
