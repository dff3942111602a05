#!/usr/bin/env python3
"""Stand-in for the official SyraTra site, which cannot be reached here.

    python3 stubs/site.py PORT FOLDER [GAME_VERSION]

Bound to 127.0.0.1:PORT. Serves /novidades/launcher.json from stubs/news.json, and for each
channel (launcher, client) the files in FOLDER/<channel>/ under /updates/<channel>/windows-x64/,
where manifest.json is computed on each request from the newest artifact there
(SyraTra-Launcher-<version>.exe or SyraTra-<version>.zip): no artifact, no manifest.
With GAME_VERSION it first builds stubs/Game.cs with mcs and packs it as
FOLDER/client/SyraTra-<GAME_VERSION>.zip, the game package the launcher installs.
"""
import hashlib
import http.server
import json
import os
import re
import subprocess
import sys
import tempfile
import zipfile

STUBS = os.path.dirname(os.path.abspath(__file__))
ARTIFACTS = {"launcher": r"SyraTra-Launcher-(\d+)\.(\d+)\.(\d+)\.exe",
             "client": r"SyraTra-(\d+)\.(\d+)\.(\d+)\.zip"}


def pack_game(folder, version):
    os.makedirs(os.path.join(folder, "client"), exist_ok=True)
    with tempfile.TemporaryDirectory() as work:
        game = os.path.join(work, "SyraTra.exe")
        subprocess.run(["mcs", "-out:" + game, os.path.join(STUBS, "Game.cs")], check=True)
        with zipfile.ZipFile(os.path.join(folder, "client", f"SyraTra-{version}.zip"), "w") as package:
            package.write(game, "SyraTra.exe")


def manifest(folder, channel):
    found = []
    directory = os.path.join(folder, channel)
    for name in os.listdir(directory) if os.path.isdir(directory) else []:
        match = re.fullmatch(ARTIFACTS[channel], name)
        if match:
            found.append((tuple(map(int, match.groups())), name))
    if not found:
        return None
    version, name = max(found)
    with open(os.path.join(directory, name), "rb") as artifact:
        data = artifact.read()
    return {"schema": 1, "channel": f"{channel}-windows-x64", "version": ".".join(map(str, version)),
            "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}


class Site(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = None
        match = re.fullmatch(r"/updates/(launcher|client)/windows-x64/([^/]+)", self.path)
        if self.path == "/novidades/launcher.json":
            with open(os.path.join(STUBS, "news.json"), "rb") as news:
                body = news.read()
        elif match and match.group(2) == "manifest.json":
            found = manifest(self.server.folder, match.group(1))
            body = found and json.dumps(found).encode()
        elif match and re.fullmatch(ARTIFACTS[match.group(1)], match.group(2)):
            path = os.path.join(self.server.folder, match.group(1), match.group(2))
            if os.path.isfile(path):
                with open(path, "rb") as artifact:
                    body = artifact.read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    port, folder = int(sys.argv[1]), sys.argv[2]
    if len(sys.argv) > 3:
        pack_game(folder, sys.argv[3])
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Site)
    server.folder = folder
    server.serve_forever()
