#!/usr/bin/env bash
# Runs a command in a private network namespace, so that nothing it sends leaves this machine:
# loopback plus a veth pair of our own (kiosk0 10.77.0.1 <-> kiosk1 10.77.0.2) on which the
# stand-in kiosk is served and UDP kiosk discovery is broadcast. KIOSK_ADDR names the kiosk side.
set -euo pipefail
exec unshare -n bash -c '
  ip link set lo up
  ip link add kiosk0 type veth peer name kiosk1
  ip addr add 10.77.0.1/24 dev kiosk0
  ip addr add 10.77.0.2/24 dev kiosk1
  ip link set kiosk0 up
  ip link set kiosk1 up
  export KIOSK_ADDR=10.77.0.2
  exec "$@"' isolated "$@"
