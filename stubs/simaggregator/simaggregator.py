# Stand-in for the SimAggregator servers: the cloud REST API (Bearer JWT, plus /control/) and the local desktop API.
import argparse
import json
import os
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

lock = threading.Lock()
numbers = {}   # phone (digits) -> {phone, earnings, comPort, country, carrier, iccid, channel, ...}
devices = {}   # deviceToken -> {name, mode}
messages = []  # SMS from /api/messages/store
pings = {}     # phone -> time of the last pingMany
account = {"balance": 0.0}  # supplier balance: earnings credited so far (withdrawing numbers keeps it)


def phone_key(value):
    return str(value).strip().lstrip("+")


def number(phone):
    key = phone_key(phone)
    return numbers.setdefault(key, {"phone": int(key), "earnings": 0})


def supplier():
    return {"numericId": 1, "balance": account["balance"],
            "referralBalance": 0, "imeiChangeDisabled": False}


def cloud_post(path, body):
    if path == "/api/numbers/push":
        number(body["phone"]).update({k: body.get(k) for k in ("country", "carrier", "iccid", "imsi")})
    elif path == "/api/poolChannels/set":
        devices[body["deviceToken"]] = {"name": body.get("deviceName", ""), "mode": body.get("deviceMode", "")}
        for n in body["numbers"]:
            number(n["phone"]).update({"country": n.get("country"), "carrier": n.get("carrier"), "iccid": n.get("iccid"),
                                       "comPort": body.get("comPort"), "channel": body.get("channel"),
                                       "deviceToken": body["deviceToken"]})
    elif path == "/api/messages/store":
        messages.append(dict(body, storedAt=int(time.time())))
    elif path == "/api/poolChannels/pingMany":
        for p in body["phones"]:
            pings[phone_key(p)] = int(time.time())
    elif path == "/api/iccids/push":
        number(body["phone"])["iccid"] = body.get("iccid")
    else:
        return 404, {"error": "not found"}
    return 200, {"ok": True}


def cloud_get(path):
    if path == "/api/suppliers/info":
        return 200, {"supplier": supplier()}
    parts = path.split("/")
    if len(parts) == 5 and parts[:3] == ["", "api", "devices"] and parts[4] == "info":
        token = unquote(parts[3])
        number_map = {k: {f: n.get(f) for f in ("phone", "earnings", "comPort", "country", "carrier", "iccid")}
                      for k, n in numbers.items()}
        return 200, {"device": dict(devices.get(token, {"name": ""}), token=token), "numberMap": number_map}
    return 404, {"error": "not found"}


def local_call(method, path, body):
    if method == "GET" and path == "/api/v1/app/state":
        return 200, {"state": "running", "numbers": len(numbers)}
    if method == "GET" and path == "/api/v1/supplier/balance":
        return 200, {"balance": supplier()["balance"]}
    if method == "GET" and path == "/api/v1/supplier/info":
        return 200, {"supplier": supplier()}
    if method == "POST" and path == "/api/v1/modems/numbers/push":
        for line in body["numbers"]:
            phone, _, iccid = line.partition(" ")
            number(phone)["iccid"] = iccid.strip()
        return 200, {"added": len(body["numbers"])}
    if method == "POST" and path == "/api/v1/phone/channels/reset":
        for n in numbers.values():
            n["channel"] = 0
        return 200, {"reset": len(numbers)}
    if method == "DELETE" and path == "/api/v1/phone/all":
        numbers.clear()
        return 200, {"ok": True}
    if method == "DELETE" and path.startswith("/api/v1/phone/"):
        found = numbers.pop(phone_key(unquote(path[len("/api/v1/phone/"):])), None)
        return (200, {"ok": True}) if found else (404, {"error": "unknown phone"})
    if method == "POST" and path in ("/api/v1/phone/channel", "/api/v1/phone/balance", "/api/v1/phone/setting"):
        n = numbers.get(phone_key(body.get("phone", "")))
        if n is None:
            return 404, {"error": "unknown phone"}
        if path.endswith("/setting"):
            n.setdefault("settings", {})[body["key"]] = body.get("value")
        else:
            field = path.rsplit("/", 1)[1]
            n[field] = body[field]
        return 200, {"ok": True}
    return 404, {"error": "not found"}


def control(method, path, query):
    if method == "GET" and path == "/control/state":
        return 200, {"supplier": supplier(), "numbers": numbers, "devices": devices, "messages": messages, "pings": pings}
    if method == "POST" and path == "/control/earnings":
        n = numbers.get(phone_key(query.get("phone", [""])[0]))
        if n is None:
            return 404, {"error": "unknown phone"}
        amount = float(query.get("amount", ["0"])[0])
        account["balance"] += amount - n["earnings"]
        n["earnings"] = amount
        return 200, n
    return 404, {"error": "not found"}


class Handler(BaseHTTPRequestHandler):
    cloud = False
    jwt = ""

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            raw += self.rfile.read(size)
            self.rfile.readline()
        while self.rfile.readline() not in (b"\r\n", b"\n", b""):
            pass
        return raw

    def handle_any(self):
        url = urlsplit(self.path)
        try:
            raw = self.read_body()
            body = json.loads(raw) if raw else {}
            with lock:
                if not self.cloud:
                    status, answer = local_call(self.command, url.path, body)
                elif url.path.startswith("/control/"):
                    status, answer = control(self.command, url.path, parse_qs(url.query))
                elif self.headers.get("Authorization") != "Bearer " + self.jwt:
                    status, answer = 401, {"error": "invalid token"}
                elif self.command == "POST":
                    status, answer = cloud_post(url.path, body)
                else:
                    status, answer = cloud_get(url.path)
        except (ValueError, KeyError, TypeError, AttributeError) as e:
            status, answer = 400, {"error": str(e)}
        data = json.dumps(answer).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_DELETE = handle_any


def main():
    ap = argparse.ArgumentParser(description="SimAggregator stand-in")
    ap.add_argument("--jwt", default=os.environ.get("SA_JWT", ""), help="Bearer JWT the cloud accepts (SA_JWT)")
    ap.add_argument("--cloud-port", type=int, default=int(os.environ.get("SA_CLOUD_PORT", 8090)))
    ap.add_argument("--local-port", type=int, default=int(os.environ.get("SA_LOCAL_PORT", 8081)))
    args = ap.parse_args()
    if not args.jwt:
        ap.error("--jwt or SA_JWT is required")
    cloud = type("CloudHandler", (Handler,), {"cloud": True, "jwt": args.jwt})
    servers = [ThreadingHTTPServer(("127.0.0.1", args.cloud_port), cloud),
               ThreadingHTTPServer(("127.0.0.1", args.local_port), Handler)]
    threading.Thread(target=servers[1].serve_forever, daemon=True).start()
    print(f"SimAggregator stand-in: cloud http://127.0.0.1:{args.cloud_port}, local http://127.0.0.1:{args.local_port}", flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
