#!/usr/bin/env python3
"""Stand-in for the Windows Forms launcher's update server (the real one can't be had here).

update-server.py FOLDER PORT KEY.pem [LAUNCHER]
Serves FOLDER on 127.0.0.1:PORT. /feed.json is the signed feed made anew on each request: a
Manifest whose Launcher is FOLDER/LAUNCHER (default Solrovik.exe) and whose Files are every other
file, signed with KEY.pem (PKCS#1 v1.5, SHA-256) as an Envelope of base64 Payload and Signature.
"""
import base64, hashlib, http.server, json, os, subprocess, sys

folder, port, key = os.path.abspath(sys.argv[1]), int(sys.argv[2]), sys.argv[3]
launcher = sys.argv[4] if len(sys.argv) > 4 else "Solrovik.exe"


def entry(relative):
    with open(os.path.join(folder, relative), "rb") as f:
        data = f.read()
    return {"Path": relative, "Sha256": hashlib.sha256(data).hexdigest(), "Size": len(data)}


def feed():
    files = sorted(os.path.relpath(os.path.join(d, n), folder).replace(os.sep, "/")
                   for d, _, names in os.walk(folder) for n in names)
    entries = [entry(f) for f in files if f != launcher]
    version = hashlib.sha256("".join(e["Sha256"] for e in entries).encode()).hexdigest()[:8]
    payload = json.dumps({"Schema": 1, "Version": version, "Notes": "", "Launcher": entry(launcher),
                          "Files": entries}).encode()
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=payload,
                               capture_output=True, check=True).stdout
    return json.dumps({"Payload": base64.b64encode(payload).decode(),
                       "Signature": base64.b64encode(signature).decode()}).encode()


class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=folder, **kwargs)

    def do_GET(self):
        if self.path != "/feed.json":
            return super().do_GET()
        body = feed()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
