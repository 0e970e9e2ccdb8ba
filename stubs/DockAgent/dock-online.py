# Stand-in for a dock's HTTPS and MQTT side, for dock-agent.sh: once a bind has written the server URL
# (scalar 13) and device key (scalar 12) into STATE/values, it fetches its records from the REST server,
# connects to the broker with the site certificate, reports STATE/dock.json (power and port state, chip
# versions, idle time) and obeys the app's commands. Written from this repository's callers (the REST
# controllers, the broker's topic handlers, the SDK's publish calls); not the device's firmware.
# Firmware upgrade (cmd/silentupdatemode, cmd/firmwareupdate {fwUpgradeID}): it reads its upgrade record
# (/FWUpgrades?id=fwUpgradeID, naming the package firmwareID) and the package (/Firmwareurls?id=firmwareID),
# downloads each firmlet from fss in ranges and checks its sha256, reporting on the SDK's topic scheme
# <dtEndpoint>/NAME, as the first commit names no topic for these reports:
#   dt/otaprogress {sessID, meshAddr, fwUpgradeID, progress}  (OTAProgressReport; progress in percent)
#   dt/otaresult   {sessID, meshAddr, fwUpgradeID, code}      (OTAProgressResult; 0: package in place, 1: failed)
# then installs it (in silent mode only once no host is linked: status.dock.link != 0): its chips take the
# firmlets' versions, reported as versions are (dt/chipversion). "none" in STATE/firmware-update: it takes
# the command and never answers.
# Port sense (dt/dockportsense): each USB-A and USB-C port's state and the device that "portsense" in
# dock.json puts on it ({"usbas": [...], "usbcs": [...]}, one {vid, pid, cls, mfg, prd} or null a port).
# STATE/mqtt-status reads 1 while it is connected to the broker, 0 when not (served as scalar 5).
# Run: dock-online.py ADDRESS STATE  (every request and connection goes out from ADDRESS)
import hashlib
import http.client
import json
import os
import ssl
import sys
import threading
import time
import urllib.parse

import paho.mqtt.client as mqtt

ADDRESS, STATE = sys.argv[1], sys.argv[2]
DOCK = os.path.join(STATE, "dock.json")
PORTS = ("usbas", "usbcs", "eths", "audios", "hdmis", "dps")
# A DUD8385 in use: linked to its host, powered, every port enabled, a device on the first USB-A,
# USB-C, Ethernet and HDMI port (bit 1: connected, bit 4: enabled; dock pwrSt bit 4: powered off).
DEFAULT = {
    "status": {"dock": {"link": 0, "pwrSt": 0, "pwrButEn": 0}, "usbas": [5, 4, 4, 4, 4],
               "usbcs": [{"st": 5}, {"st": 4}], "eths": [5], "ethsStatus": [0], "audios": [4],
               "hdmis": [{"st": 5}, {"st": 4}], "dps": [{"st": 4}, {"st": 4}]},
    "versions": {"MCU": "4.1.2", "VL108": "1.0.5", "VL822-Q8": "9.1.1", "VL822-Q7": "9.1.1", "VL817": "9.0.3"},
    "idleTimeInSec": 0,
}
# The chip each firmware file is for (file M467_4.2.0.bin: chip M467), under the name the dock reports it by.
CHIPS = {"M467": "MCU", "VL108": "VL108", "VL822Q8": "VL822-Q8", "VL822Q7": "VL822-Q7", "VL817Q7": "VL817"}
RANGE = 16384
NO_DEVICE = {"vid": 0, "pid": 0, "cls": 0, "mfg": "", "prd": ""}


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


def read_dock():
    with open(DOCK) as f:
        return json.load(f)


def save_dock(dock):
    with open(DOCK + ".tmp", "w") as f:
        json.dump(dock, f)
    os.replace(DOCK + ".tmp", DOCK)


def values():
    with open(os.path.join(STATE, "values")) as f:
        rows = [(line.split(" ", 2) + [""])[:3] for line in f.read().splitlines() if line]
    return {int(n): [t, v] for n, t, v in rows}


def binding():
    """(server URL, device key) as the bind wrote them, or None while the values file is being rewritten."""
    v = values()
    return (v[13][1], v[12][1]) if 12 in v and 13 in v else None


def clear_binding():
    v = values()
    v[12][1] = v[13][1] = ""
    v[16] = ["integer", "0"]
    path = os.path.join(STATE, "values")
    with open(path + ".tmp", "w") as f:
        f.writelines(f"{n} {t} {x}\n" for n, (t, x) in sorted(v.items()))
    os.replace(path + ".tmp", path)


def mqtt_status(connected):
    path = os.path.join(STATE, "mqtt-status")
    with open(path + ".tmp", "w") as f:
        f.write("1" if connected else "0")
    os.replace(path + ".tmp", path)


def context():
    # The server's and the broker's certificates are accepted as they are.
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_CLIENT)
    ctx.check_hostname = False
    ctx.verify_mode = ssl.CERT_NONE
    return ctx


def get(url, path, **query):
    """The first record of a REST list ({"code":0,"content":[...]}), fetched from ADDRESS."""
    u = urllib.parse.urlsplit(url)
    conn = http.client.HTTPSConnection(u.hostname, u.port or 443, timeout=10, context=context(), source_address=(ADDRESS, 0))
    try:
        conn.request("GET", f"{path}?{urllib.parse.urlencode(query)}")
        response = conn.getresponse()
        body = response.read()
        if response.status != 200:
            raise OSError(f"GET {path}: {response.status} {body[:100]!r}")
        return json.loads(body)["content"][0]
    finally:
        conn.close()


def download(url, path):
    """A package file from fss, RANGE bytes a request, fetched from ADDRESS."""
    u = urllib.parse.urlsplit(url)
    conn = http.client.HTTPSConnection(u.hostname, u.port or 443, timeout=10, context=context(), source_address=(ADDRESS, 0))
    data, size = b"", None
    try:
        while size is None or len(data) < size:
            conn.request("GET", path, headers={"Range": f"bytes={len(data)}-{len(data) + RANGE - 1}"})
            response = conn.getresponse()
            body = response.read()
            if response.status != 206:
                raise OSError(f"GET {path}: {response.status} {body[:100]!r}")
            size = int(response.getheader("Content-Range").rsplit("/", 1)[1])
            data += body
        return data
    finally:
        conn.close()


def enable(port, command):
    """A port (an int or {"st": int}) with bit 4 (enabled) taken from the command's value for it."""
    on = (command["st"] if isinstance(command, dict) else command) & 4
    return dict(port, st=port["st"] & ~4 | on) if isinstance(port, dict) else port & ~4 | on


class Online:
    """One binding's session: its records, the broker connection, the command handlers."""

    def __init__(self, url, key):
        self.url = url
        rest = get(url, "/Docks", **{"bleMeshProfile.deviceKey": key})
        self.id = rest["id"]
        self.uuid = rest["bleMeshProfile"]["uuid"]
        cert = get(url, "/Sitemqttcerts", entityID=self.id)
        info = get(url, "/Mqttinfo", rootCA=cert["certificatePem"])
        self.cmd, self.dt = info["cmdEndpoint"], info["dtEndpoint"]
        # OSD tasks come on one topic for all docks, and their answers go back at the root too.
        self.root = info["topicRoot"]
        self.sync_config()
        for name in ("certificatePem", "privateKey"):
            with open(os.path.join(STATE, name + ".pem"), "w") as f:
                f.write(cert[name])
        ctx = context()
        ctx.minimum_version = ctx.maximum_version = ssl.TLSVersion.TLSv1_2
        ctx.load_cert_chain(os.path.join(STATE, "certificatePem.pem"), os.path.join(STATE, "privateKey.pem"))
        # One handler per command topic <cmdEndpoint>/NAME.
        self.handlers = {"dockstatuses": self.control, "reset": self.reset, "syncConfig": self.sync_config,
                         "getversion": self.report_versions, "silentupdatemode": self.silent_mode,
                         "firmwareupdate": self.firmware_update}
        self.sent = self.sensed = None
        self.silent, self.pending = True, None
        self.client = mqtt.Client(client_id=cert["thingName"])
        self.client.tls_set_context(ctx)
        # A dock notices a broker gone silent within seconds (its keepalive, below) and tries it
        # again every two seconds at most.
        self.client.reconnect_delay_set(1, 2)
        self.client.on_connect = self.on_connect
        self.client.on_message = self.on_message
        self.client.on_disconnect = lambda client, userdata, rc: mqtt_status(False)
        log(f"dock {self.id}: connecting to {info['uri']}:8883 as {cert['thingName']}")
        self.client.connect(info["uri"], 8883, keepalive=5, bind_address=ADDRESS)
        self.client.loop_start()

    def on_connect(self, client, userdata, flags, rc):
        log(f"connected: rc={rc}")
        if rc == 0:
            mqtt_status(True)
            client.subscribe(self.cmd + "/#")
            client.subscribe(self.root + "/cmd/OSDTask")
            self.report_versions()
            self.report_status()
            self.report_port_sense()

    def on_message(self, client, userdata, message):
        osd = message.topic == self.root + "/cmd/OSDTask"
        name = "OSDTask" if osd else message.topic[len(self.cmd) + 1:]
        log(f"command {name}: {message.payload[:200]!r}")
        handler = self.osd_task if osd else self.handlers.get(name)
        if handler:
            try:
                handler(json.loads(message.payload or b"{}"))
            except (OSError, ValueError, LookupError, TypeError) as e:
                log(f"command {name} failed: {e!r}")

    def publish(self, name, payload):
        self.client.publish(f"{self.dt}/{name}", json.dumps(dict(payload, sessID=str(int(time.time())))))

    def report_versions(self, command=None):
        self.publish("chipversion", dict(read_dock()["versions"], meshAddr=101))

    def report_status(self):
        status = read_dock()["status"]
        self.sent = status
        self.publish("dockstatuses", {"data": [dict(status, addr="1", meshAddr=101)]})

    def port_sense(self):
        dock = read_dock()
        ports = {}
        for key in ("usbas", "usbcs"):
            devices = dock.get("portsense", {}).get(key, [])
            ports[key] = [{"st": port["st"] if isinstance(port, dict) else port,
                           "portsense": (devices[i] if i < len(devices) else None) or NO_DEVICE}
                          for i, port in enumerate(dock["status"][key])]
        return ports

    def report_port_sense(self):
        self.sensed = self.port_sense()
        self.publish("dockportsense", {"data": [dict(self.sensed, addr="1", meshAddr=101)]})

    def control(self, command):
        """A dockstatuses command (DockStatusControl): power (pwrSt bit 4: off) and each port's enabled bit."""
        dock = read_dock()
        status, data = dock["status"], command["data"][0]
        if "pwrSt" in data.get("dock", {}):
            status["dock"]["pwrSt"] = status["dock"]["pwrSt"] & ~4 | data["dock"]["pwrSt"] & 4
        for key in PORTS:
            for i, value in enumerate((data.get(key) or [])[:len(status.get(key, []))]):
                status[key][i] = enable(status[key][i], value)
        save_dock(dock)
        self.report_status()

    def reset(self, command):
        clear_binding()
        self.client.disconnect()

    def sync_config(self, command=None):
        dock = read_dock()
        dock["idleTimeInSec"] = get(self.url, "/Dockconfs", dockID=self.id)["idleTimeInSec"]
        save_dock(dock)

    def silent_mode(self, command):
        self.silent = command["silentMode"]

    def firmware_update(self, command):
        path = os.path.join(STATE, "firmware-update")
        if os.path.exists(path) and open(path).read().strip() == "none":
            return
        # The download runs beside the broker connection, which goes on meanwhile.
        threading.Thread(target=self.upgrade, args=(command["fwUpgradeID"],), daemon=True).start()

    def upgrade(self, fw_id):
        """Fetches the package of the upgrade record, reporting progress, then the result."""
        report = lambda name, **values: self.publish(name, dict(values, meshAddr=101, fwUpgradeID=fw_id))
        try:
            package = get(self.url, "/Firmwareurls", id=get(self.url, "/FWUpgrades", id=fw_id)["firmwareID"])
            firmlets = package["firmlets"]
            report("otaprogress", progress=0)
            for i, firmlet in enumerate(firmlets):
                if hashlib.sha256(download(self.url, firmlet["url"])).hexdigest() != firmlet["sha256"]:
                    raise ValueError(f"{firmlet['name']}: sha256 differs")
                report("otaprogress", progress=round((i + 1) * 100 / len(firmlets)))
        except (OSError, ValueError, LookupError) as e:
            log(f"firmware update failed: {e!r}")
            report("otaresult", code=1)
            return
        report("otaresult", code=0)
        self.pending = {CHIPS[f["name"]]: f["version"] for f in firmlets if f["name"] in CHIPS}

    def osd_task(self, task):
        """An OSD task (SmartDockSDK.Set_OSD_Task) naming this dock: noted in STATE/osd-tasks, ACKed
        (dt/OSDACK), then answered (dt/OSDTask) with the option in STATE/osd-vote (default 1);
        "ack" there: ACKed only; "none": neither ACKed nor answered."""
        if self.uuid not in task.get("TargetDeviceUUIDs", []):
            return
        with open(os.path.join(STATE, "osd-tasks"), "a") as f:
            f.write(task["ID"] + "\n")
        path = os.path.join(STATE, "osd-vote")
        vote = open(path).read().strip() if os.path.exists(path) else "1"
        log(f"OSD task {task['ID']}: vote {vote}")
        if vote == "none":
            return
        answer = {"ID": task["ID"], "UUID": self.uuid, "Errormessage": ""}
        self.client.publish(self.root + "/dt/OSDACK", json.dumps(answer))
        if vote != "ack":
            self.client.publish(self.root + "/dt/OSDTask", json.dumps(dict(answer, OptionNumber=int(vote))))

    def tick(self):
        """Installs a fetched package when it may; reports the state folder again when something else changed it."""
        if self.pending and (not self.silent or read_dock()["status"]["dock"]["link"] != 0):
            dock = read_dock()
            dock["versions"].update(self.pending)
            save_dock(dock)
            self.pending = None
            log(f"firmware installed: {dock['versions']}")
            self.report_versions()
        if self.client.is_connected() and read_dock()["status"] != self.sent:
            self.report_status()
        if self.client.is_connected() and self.port_sense() != self.sensed:
            self.report_port_sense()

    def stop(self):
        self.client.disconnect()
        self.client.loop_stop()


def main():
    if not os.path.exists(DOCK):
        save_dock(DEFAULT)
    mqtt_status(False)
    bound, online = None, None
    while True:
        now = binding()
        if now is not None and now != bound:
            if online:
                log("binding changed: disconnecting")
                online.stop()
            bound, online = now, None
        try:
            if online is None and bound and all(bound):
                online = Online(*bound)
            elif online:
                online.tick()
        except (OSError, ValueError, LookupError) as e:
            log(f"not online: {e!r}")
            time.sleep(2)
        time.sleep(0.2)


main()
