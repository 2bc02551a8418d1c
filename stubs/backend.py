#!/usr/bin/env python3
"""Stand-in for the review backend, so the worker can run end to end on one machine.

    python3 stubs/backend.py --port 8787 --key dev-key --state stubs/state [--jobs stubs/jobs.json]

Serves the api/ext routes the worker calls (Bearer key checked, 401 otherwise), on 127.0.0.1 only:
register, heartbeat, tools/ping, projects, claim (204 when no job of the asked types is queued),
progress, the lifecycle reports (fail, complete-render, validation, delivery, finalize), artifact
presign (the upload goes to a PUT route on this server and is stored under <state>/artifacts) and
export detail from its own job states. Routes for a person:
    POST /api/ext/render/jobs            queue a job (or a list of jobs): {id, type, exportId, manifest}
    POST /api/ext/render/jobs/<id>/cancel ask the worker to cancel that job
    GET  /state                          everything it holds, as JSON
State is kept in <state>/state.json, so a restart keeps its jobs and reports.
"""
import argparse
import json
import os
import re
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
TERMINAL = {"fail": "FAILED", "complete-render": "RENDERED", "finalize": "COMPLETE"}


class Store:
    def __init__(self, folder):
        self.folder = folder
        self.path = os.path.join(folder, "state.json")
        os.makedirs(os.path.join(folder, "artifacts"), exist_ok=True)
        self.data = {"workers": {}, "jobs": [], "pings": [], "uploads": {}}
        if os.path.exists(self.path):
            with open(self.path, encoding="utf-8") as f:
                self.data = json.load(f)

    def save(self):
        tmp = self.path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(self.data, f, indent=2)
        os.replace(tmp, self.path)

    def job(self, job_id):
        return next((j for j in self.data["jobs"] if j["id"] == job_id), None)

    def queue(self, jobs):
        for j in jobs if isinstance(jobs, list) else [jobs]:
            if self.job(j["id"]) is None:
                self.data["jobs"].append({"id": j["id"], "type": j.get("type", "RENDER"),
                                          "exportId": j.get("exportId"), "manifest": j.get("manifest", {}),
                                          "status": "QUEUED", "cancelRequested": False,
                                          "progress": [], "reports": [], "artifacts": []})


def report_status(kind, payload):
    if kind == "validation":
        failed = any(c.get("status") == "FAIL" for c in payload.get("checks", []))
        return "VALIDATION_FAILED" if failed else "VALIDATED"
    if kind == "delivery":
        return "DELIVERED" if payload.get("ok") else "DELIVERY_FAILED"
    if kind == "fail" and payload.get("errorMessage") == "Cancelled by server":
        return "CANCELLED"
    return TERMINAL[kind]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # keep-alive, as the worker's HttpClient expects
    store = None
    key = None

    def log_message(self, fmt, *args):
        print("backend: " + fmt % args, flush=True)

    def send(self, code, body=None):
        data = b"" if body is None else json.dumps(body).encode()
        self.send_response(code)
        if body is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                chunk = self.rfile.read(size + 2)[:size]
                if size == 0:
                    return data
                data += chunk
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def json_body(self):
        return json.loads(self.raw) if self.raw else {}

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PATCH(self):
        self.route("PATCH")

    def do_PUT(self):
        self.raw = self.body()
        m = re.fullmatch(r"/upload/([0-9a-f]+)", self.path)
        with LOCK:
            key = self.store.data["uploads"].get(m.group(1)) if m else None
            if key is None:
                return self.send(404, {"error": "unknown upload"})
            target = os.path.join(self.store.folder, "artifacts", key)
            os.makedirs(os.path.dirname(target), exist_ok=True)
            with open(target, "wb") as f:
                f.write(self.raw)
            job = self.store.job(key.split("/")[1])
            job["artifacts"].append({"key": key, "contentType": self.headers.get("Content-Type"),
                                     "bytes": os.path.getsize(target)})
            self.store.save()
        self.send(200, {"key": key})

    def route(self, method):
        # The whole body is read first, so a refused request leaves nothing on the connection.
        self.raw = self.body()
        path = self.path.split("?")[0]
        if method == "GET" and path == "/state":
            with LOCK:
                return self.send(200, self.store.data)
        if self.headers.get("Authorization") != "Bearer " + self.key:
            return self.send(401, {"error": "invalid API key"})
        with LOCK:
            code, body = self.api(method, path)
            self.store.save()
        self.send(code, body)

    def api(self, method, path):
        s = self.store
        if method == "GET" and path == "/api/ext/projects":
            return 200, []
        if method == "POST" and path == "/api/ext/workers/register":
            b = self.json_body()
            machine_id = "wk-" + re.sub(r"[^A-Za-z0-9]+", "-", b.get("machineName", "worker")).lower()
            s.data["workers"][machine_id] = dict(b, heartbeats=0, currentJobId=None)
            return 200, {"machineId": machine_id, "config": {"validationEnabled": True, "stallTimeoutSeconds": 120,
                                                             "validationSampleEvery": 5, "validationHandleFrames": 8}}
        m = re.fullmatch(r"/api/ext/workers/([^/]+)/heartbeat", path)
        if method == "POST" and m:
            worker = s.data["workers"].get(m.group(1))
            if worker is None:
                return 404, {"error": "unknown worker"}
            b = self.json_body()
            worker["heartbeats"] += 1
            worker["currentJobId"] = b.get("currentJobId")
            worker["diskFreeGb"] = b.get("diskFreeGb")
            job = s.job(b.get("currentJobId") or "")
            return 200, {"cancelRequested": bool(job and job["cancelRequested"])}
        if method == "POST" and path == "/api/ext/tools/ping":
            s.data["pings"].append(self.json_body())
            return 200, {}
        if method == "POST" and path == "/api/ext/render/jobs/claim":
            b = self.json_body()
            job = next((j for j in s.data["jobs"] if j["status"] == "QUEUED" and j["type"] in b.get("types", [])), None)
            if job is None:
                return 204, None
            job.update(status="CLAIMED", machineId=b.get("machineId"))
            return 200, {"job": {k: job[k] for k in ("id", "type", "exportId", "manifest")}}
        if method == "POST" and path == "/api/ext/render/jobs":
            s.queue(self.json_body())
            return 201, {"queued": True}
        m = re.fullmatch(r"/api/ext/exports/([^/]+)", path)
        if method == "GET" and m:
            jobs = [j for j in s.data["jobs"] if j.get("exportId") == m.group(1)]
            if not jobs:
                return 404, {"error": "unknown export"}
            return 200, {"export": {"id": m.group(1), "renderJobs": [{"id": j["id"], "status": j["status"]} for j in jobs]}}
        m = re.fullmatch(r"/api/ext/render/jobs/([^/]+)/([a-z-]+)", path)
        if not m:
            return 404, {"error": "no such route"}
        job, action = s.job(m.group(1)), m.group(2)
        if job is None:
            return 404, {"error": "unknown job"}
        if method == "PATCH" and action == "progress":
            b = self.json_body()
            job["progress"].append({k: b.get(k) for k in ("progress", "currentFrame", "totalFrames", "etaSeconds")})
            if job["status"] == "CLAIMED":
                job["status"] = "RUNNING"
            return 200, {"cancelRequested": job["cancelRequested"]}
        if method == "POST" and action == "cancel":
            job["cancelRequested"] = True
            return 200, {"cancelRequested": True}
        if method == "POST" and action == "artifact-presign":
            b = self.json_body()
            token = uuid.uuid4().hex
            key = f"jobs/{job['id']}/{b.get('kind')}/{os.path.basename(b.get('fileName', 'file'))}"
            s.data["uploads"][token] = key
            host, port = self.server.server_address[:2]
            return 200, {"presignedUrl": f"http://{host}:{port}/upload/{token}", "key": key}
        if method == "POST" and action in ("fail", "complete-render", "validation", "delivery", "finalize"):
            if job["status"] == "QUEUED":
                return 409, {"error": "job was never claimed"}
            payload = self.json_body()
            job["reports"].append({"kind": action, "payload": payload})
            job["status"] = report_status(action, payload)
            return 200, {"status": job["status"]}
        return 404, {"error": "no such route"}


def main():
    p = argparse.ArgumentParser(description="Stand-in review backend")
    p.add_argument("--port", type=int, default=8787)
    p.add_argument("--key", default="dev-key")
    p.add_argument("--state", default="stubs/state")
    p.add_argument("--jobs", help="JSON file with a list of jobs to queue at start")
    a = p.parse_args()
    store = Store(a.state)
    if a.jobs:
        with open(a.jobs, encoding="utf-8") as f:
            store.queue(json.load(f))
    store.save()
    Handler.store, Handler.key = store, a.key
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    print(f"stand-in backend on http://127.0.0.1:{a.port} (state in {a.state})", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
