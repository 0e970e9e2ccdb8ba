# Stand-in for a dock's vendor MIB, for dock-agent.sh: an snmpd pass_persist helper serving the scalars
# 1.3.6.1.4.1.26381.1.3.N.0 from STATE/values and storing the values written to them. Not the device's firmware.
# Scalar 18 (log count) is the number of records in STATE/errorlog; 19 stores the index written to it and
# reads as the record at that index. Scalar 5 (MQTT status) reads STATE/mqtt-status, which dock-online.py keeps.
import os
import sys

STATE = sys.argv[1]
BASE = (1, 3, 6, 1, 4, 1, 26381, 1, 3)


def load():
    with open(os.path.join(STATE, "values")) as f:
        rows = [(line.split(" ", 2) + [""])[:3] for line in f.read().splitlines() if line]
    return {int(n): [t, v] for n, t, v in rows}


def save(values):
    path = os.path.join(STATE, "values")
    with open(path + ".tmp", "w") as f:
        f.writelines(f"{n} {t} {v}\n" for n, (t, v) in sorted(values.items()))
    os.replace(path + ".tmp", path)


def served(values, n):
    if n == 5:
        path = os.path.join(STATE, "mqtt-status")
        return values[5][0], open(path).read().strip() if os.path.exists(path) else "0"
    if n in (18, 19):
        with open(os.path.join(STATE, "errorlog")) as f:
            logs = f.read().split()
        if n == 18:
            return "string", str(len(logs))
        i = int(values[19][1]) if values[19][1].isdigit() else -1
        return "string", logs[i] if i < len(logs) else ""
    return values[n]


def octets(kind):
    return "octets" if kind in ("string", "octet") else kind


def parse(oid):
    return tuple(int(p) for p in oid.strip().strip(".").split("."))


def reply(*lines):
    sys.stdout.write("".join(line + "\n" for line in lines))
    sys.stdout.flush()


for command in sys.stdin:
    command = command.strip()
    if not command:
        continue
    if command == "PING":
        reply("PONG")
        continue
    oid = parse(sys.stdin.readline())
    values = load()
    if command == "set":
        kind, _, value = sys.stdin.readline().strip().partition(" ")
        n = oid[len(BASE)] if oid[:len(BASE)] == BASE and len(oid) == len(BASE) + 2 and oid[-1] == 0 else None
        if n not in values or n == 18:
            reply("not-writable")
        elif octets(kind) != octets(values[n][0]):
            reply("wrong-type")
        else:
            values[n] = [kind, value[1:-1] if value.startswith('"') else value]
            save(values)
            reply("DONE")
        continue
    instances = sorted(BASE + (n, 0) for n in values)
    found = [i for i in instances if (i == oid if command == "get" else i > oid)]
    if found:
        reply("." + ".".join(map(str, found[0])), *served(values, found[0][len(BASE)]))
    else:
        reply("NONE")
