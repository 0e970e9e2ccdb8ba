#!/bin/bash
# Stand-in for a dock (the device) in tests: runs Debian's snmpd on one 127.0.0.x address and answers as
# a dock does (sysDescr, the SNMPv3 user lwip, the vendor values under 1.3.6.1.4.1.26381 served and stored
# by dock-mib.py), and dock-online.py, its HTTPS and MQTT side, which comes online once a bind has written
# the server URL and device key. Written from the SDK's callers in this repository; not the device's firmware.
# Start: dock-agent.sh ADDRESS STATE_DIR [COMMUNITY ...]  (returns once snmpd listens; pids in STATE_DIR/snmpd.pid
#        and STATE_DIR/online.pid; dock-online.py logs to STATE_DIR/online.log)
# Stop:  dock-agent.sh stop STATE_DIR                       (DOCK_MODEL sets model and sysDescr; default DUD8385)
set -e
if [ "$1" = stop ]; then
    kill "$(cat "$2/online.pid")" || true
    kill "$(cat "$2/snmpd.pid")"
    # snmpd removes its pid file as it exits.
    for _ in $(seq 50); do [ -f "$2/snmpd.pid" ] || exit 0; sleep 0.1; done
    exit 1
fi
addr=$1
state=$(realpath -m "$2")
shift 2
n=${addr##*.}
x=$(printf %02x "$n")
model=${DOCK_MODEL:-DUD8385}
mkdir -p "$state/persist"
# The dock's values, one "N TYPE VALUE" line per scalar 1.3.6.1.4.1.26381.1.3.N.0; kept across restarts.
[ -f "$state/values" ] || cat > "$state/values" <<VALUES
1 octet 6f 1c 2a 4e 8b 3d 4c 21 9a 7e 00 00 00 00 00 $x
2 string $model
3 integer 0
4 integer 1
5 integer 0
6 ipaddress $addr
7 octet 02 00 00 00 01 $x
8 integer 0
9 integer 100
10 string Dock-$n
11 string Lab
12 string
13 string
14 string SN$(printf %06d "$n")
15 octet 02 00 00 00 02 $x
16 integer 0
17 string
18 string
19 string 0
VALUES
# The error log, one 16-hex-digit record a line (timestamp, code, module, info).
[ -f "$state/errorlog" ] || printf '%s\n' 65A1B2C300000000 65A1B2D007020001 65A1B2E0030D0150 > "$state/errorlog"
{
    echo "agentAddress udp:$addr:161"
    echo "sysDescr $model"
    echo "dontLogTCPWrappersConnects yes"
    for c in "$@"; do echo "rocommunity \"$c\" default"; done
    echo 'createUser lwip SHA "<SNMP_PASSWORD>" AES "<SNMP_PASSWORD>"'
    echo 'rwuser lwip priv'
    echo "pass_persist .1.3.6.1.4.1.26381 /usr/bin/python3 $(dirname "$(realpath "$0")")/dock-mib.py $state"
} > "$state/snmpd.conf"
SNMP_PERSISTENT_DIR=$state/persist snmpd -C -c "$state/snmpd.conf" -p "$state/snmpd.pid" -Lf "$state/snmpd.log" -m ''
/usr/bin/python3 "$(dirname "$(realpath "$0")")/dock-online.py" "$addr" "$state" < /dev/null >> "$state/online.log" 2>&1 &
echo $! > "$state/online.pid"
