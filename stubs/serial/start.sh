#!/usr/bin/env bash
# Stand-in for a device on a serial port: a socat pseudo-terminal whose far end runs device.js.
# The near end is linked at the path given (default /tmp/ttyCOM1); the framework opens only
# port names containing "COM". Run the program or the tests with
# LD_PRELOAD=<this folder>/modemlines.so (built by stubs/build.sh) so that the pseudo-terminal
# accepts the modem-line calls of Mono's SerialPort.
# Usage: stubs/serial/start.sh [link]   (runs until stopped)
here=$(cd "$(dirname "$0")" && pwd)
exec socat "PTY,link=${1:-/tmp/ttyCOM1},raw,echo=0" "EXEC:node $here/device.js"
