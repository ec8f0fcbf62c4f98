#!/usr/bin/env bash
# Builds the solution and runs its tests under Mono. The serial-port shim is preloaded so that Mono's SerialPort
# opens the socat pseudo-terminal that stands in for the scanner (see stubs/SerialShim).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/SerialShim/bin
gcc -shared -fPIC -O2 -o stubs/SerialShim/bin/serial_shim.so stubs/SerialShim/serial_shim.c -ldl
LD_PRELOAD="$PWD/stubs/SerialShim/bin/serial_shim.so" dotnet test Backend.slnx "$@"
