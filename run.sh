#!/usr/bin/env bash
# ./run.sh test   installs what is missing, builds the program, the tests and the stand-ins, runs the tests
# ./run.sh start  builds the same, starts the stand-ins of stubs/ and the program (under Xvfb without $DISPLAY)
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-devel libmono-system-windows-forms4.0-cil xvfb xauth socat gcc libc6-dev"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi

dotnet build tests/Tests.csproj
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -o stubs/bin/ptyserial.so stubs/ptyserial.c -ldl
mcs -out:stubs/bin/BootDevice.exe stubs/BootDevice.cs
mcs -out:stubs/bin/UpdateServer.exe stubs/UpdateServer.cs
preload="LD_PRELOAD=$PWD/stubs/bin/ptyserial.so"
display="xvfb-run -a"
[ -n "${DISPLAY:-}" ] && display=""

case "${1:-}" in
test)
    $display env $preload mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/Tests.dll
    ;;
start)
    socat pty,raw,echo=0,link=/dev/ttyUSB9 EXEC:"mono $PWD/stubs/bin/BootDevice.exe" &
    device=$!
    mono stubs/bin/UpdateServer.exe stubs/updates http://127.0.0.1:8088/update_test/ &
    server=$!
    trap 'kill $device $server' EXIT
    while [ ! -e /dev/ttyUSB9 ] && kill -0 $device; do sleep 0.1; done
    FWUPDATE_URI=http://127.0.0.1:8088/update_test/ $display env $preload mono src/bin/Debug/net48/Bootloader.exe
    ;;
*)
    echo "usage: $0 test|start" >&2
    exit 2
    ;;
esac
