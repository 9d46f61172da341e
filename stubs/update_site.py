#!/usr/bin/env python3
"""Stand-in for the AH Price update website, for trying the installer on this machine.

Serves a release folder on 127.0.0.1: /update.json is the manifest ("tag" from the folder's .toc
"## Version:" line, "zip_url" to the zip) and /AHPrice.zip is that folder packed as a zip.
Usage: python3 stubs/update_site.py [release folder, default stubs/release] [port, default 8765]
Then: AHPRICE_MANIFEST_URL=http://127.0.0.1:8765/update.json mono AHPrice.exe
"""
import http.server
import io
import json
import os
import re
import sys
import zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
RELEASE = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "release"))
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


def version():
    with open(os.path.join(RELEASE, "AHPrice.toc"), encoding="utf-8") as toc:
        found = re.search(r"^## Version:\s*(\S+)", toc.read(), re.M)
    return found.group(1) if found else "0.0.0"


def pack():
    data = io.BytesIO()
    with zipfile.ZipFile(data, "w", zipfile.ZIP_DEFLATED) as zip:
        for folder, _, files in os.walk(RELEASE):
            for name in files:
                path = os.path.join(folder, name)
                zip.write(path, os.path.relpath(path, RELEASE).replace(os.sep, "/"))
    return data.getvalue()


class Site(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/update.json":
            body, kind = json.dumps({"tag": "v" + version().lstrip("vV"),
                                     "zip_url": "http://127.0.0.1:%d/AHPrice.zip" % PORT}).encode(), "application/json"
        elif self.path == "/AHPrice.zip":
            body, kind = pack(), "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    print("Serving %s at http://127.0.0.1:%d/update.json" % (RELEASE, PORT), flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Site).serve_forever()
