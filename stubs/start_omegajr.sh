#!/bin/sh
# Starts the FD2 device stand-in with its OmegaJr DiagPort on a pseudo-terminal linked at
# /dev/ttyUSB0, then the program in a private mount namespace whose /sys/class is hidden, so that
# SerialPort.GetPortNames() falls back to scanning /dev and lists the link. Needs root (unshare -m).
set -e
cd "$(dirname "$0")/.."
python3 stubs/fd2_standin.py --serial /dev/ttyUSB0 &
standin=$!
trap 'kill $standin; rm -f /dev/ttyUSB0' EXIT
sleep 1
unshare -m sh -c 'mount -t tmpfs none /sys/class && exec dotnet run --project src'
