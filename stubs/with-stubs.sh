#!/usr/bin/env bash
# Runs a command (the program or the tests) with the native stand-ins in reach: builds them,
# preloads the modem-line shim for the serial device stand-in, puts libwlanapi.so on the library
# path and netsh.exe on the PATH. Usage: stubs/with-stubs.sh <command> [arguments...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/build.sh"
export LD_PRELOAD="$here/serial/modemlines.so${LD_PRELOAD:+:$LD_PRELOAD}"
export LD_LIBRARY_PATH="$here/wlanapi${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$here/wlanapi:$PATH"
exec "$@"
