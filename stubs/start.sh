#!/usr/bin/env bash
# Starts SelviNia here against the device stand-in: a socat pseudo-terminal pair whose program end
# is /dev/ttyUSB<n> (the first free n), the simulated Modbus RTU stations on the other end, and the
# program with the pseudo-terminal line-control library preloaded. When the program exits, what
# this started is ended by process id.
#   usage: stubs/start.sh 1=A-1155 3=A-1160 ...
set -eu
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$here/ptyserial.so" "$here/ptyserial.c" -ldl
dotnet build "$here/ModbusSim/ModbusSim.csproj" -nologo -v q -clp:ErrorsOnly >/dev/null
dotnet build "$here/../src/SelviNia.csproj" -nologo -v q -clp:ErrorsOnly >/dev/null
n=0
while [ -e /dev/ttyUSB$n ]; do n=$((n + 1)); done
bus=$(mktemp -u /tmp/selvinia-bus.XXXXXX)
socat pty,raw,echo=0,link=/dev/ttyUSB$n pty,raw,echo=0,link="$bus" & socat_pid=$!
sim_pid=
trap 'kill $sim_pid $socat_pid 2>/dev/null' EXIT
for _ in $(seq 50); do [ -e "$bus" ] && [ -e /dev/ttyUSB$n ] && break; sleep 0.1; done
export LD_PRELOAD="$here/ptyserial.so"
mono "$here/ModbusSim/bin/Debug/net48/ModbusSim.exe" "$bus" "$@" & sim_pid=$!
echo "program port: /dev/ttyUSB$n"
mono "$here/../src/bin/Debug/net48/SelviNia.exe"
