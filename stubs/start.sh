#!/usr/bin/env bash
# Starts the program with its stand-ins (see README.md): the stand-in sensor on a pseudo-terminal
# (linked to /dev/ttyUSB0 when that name is free, so that the port scan finds it), the LD_PRELOAD
# library that lets Mono's SerialPort open the pty, and a local update source for the update
# controller stand-in (VARIO_UPDATE_URL). Extra arguments go to the stand-in sensor.
set -euo pipefail
cd "$(dirname "$0")/.."
make -s -C stubs/sensor
dotnet build -v q -nologo src/SM_MicroVario_Tool.csproj
bin=src/bin/Debug/net48
work=$(mktemp -d)
link=/dev/ttyUSB0
[ -e "$link" ] && link=$work/ttyUSB0
python3 stubs/sensor/sensor.py --link "$link" "$@" > "$work/sensor.out" &
sensor=$!
trap 'kill $sensor 2>/dev/null; rm -rf "$work"' EXIT
sleep 1
echo "stand-in sensor: $(head -n 1 "$work/sensor.out") (link $link)"
# a firmware file for the stand-in (device VarioSensor, version 1.06) in the Firmware folder
mkdir -p "$bin/Firmware"
python3 -c 'import struct,sys; open(sys.argv[1],"wb").write(b"VarioSensor".ljust(32,b"\0")+struct.pack("<H",106)+bytes(range(256))*4)' "$bin/Firmware/VarioSensor_106.bin"
# the update source: the newest program version is the one built
echo "1.0.0" > "$work/version.txt"
VARIO_UPDATE_URL="file://$work" LD_PRELOAD="$PWD/stubs/sensor/ptyioctl.so" MONO_IOMAP=all mono "$bin/SM_MicroVario_Tool.exe"
