#!/usr/bin/env bash
# Starts the PowerView hub stand-in (Gen 1, 2 or 3) and the example host linked to it, on loopback only.
#   bash example/start.sh [1|2|3] [GROUPID]     (GroupId defaults to the stand-in's address)
# Debug output: touch user/debug.SOLNOTEC.PowerView.flag (delete it to stop).
# A wall-remote move, from another terminal: echo "move 1 40" > /tmp/powerview-hub.in
set -euo pipefail
cd "$(dirname "$0")/.."
gen=${1:-2}
port=8082
export SOLNOTEC_MDNS=${SOLNOTEC_MDNS:-127.255.255.255:5354}
export SOLNOTEC_FOLDER=${SOLNOTEC_FOLDER:-$PWD/user}
dotnet build PowerView.slnx -v q -nologo
fifo=/tmp/powerview-hub.in
rm -f "$fifo"
mkfifo "$fifo"
dotnet stubs/PowerViewHub/bin/Debug/net10.0/PowerViewHub.dll --gen "$gen" --port "$port" --mdns "$SOLNOTEC_MDNS" < "$fifo" &
hub=$!
exec 3> "$fifo"
trap 'kill $hub 2> /dev/null; rm -f "$fifo"' EXIT
sleep 1
dotnet example/PowerViewHost/bin/Debug/net10.0/PowerViewHost.dll "${2:-127.0.0.1:$port}" 30
