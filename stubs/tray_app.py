#!/usr/bin/env python3
"""Stand-in for the app's Python backend (backend/tray_app.py, another program of the product that
is not in this repository). It serves a small HTTP page on a free port of 127.0.0.1, writes the port
to dorvotec.port and its pid to dorvotec.pid in the host config folder (DORVOTEC_HOST_CONFIG_DIR),
and exits when stop_local_tray.signal appears there. Standard library only."""
import http.server
import os
import threading
import time

host_config = os.environ.get("DORVOTEC_HOST_CONFIG_DIR") or os.path.join(
    os.environ.get("XDG_DATA_HOME") or os.path.expanduser("~/.local/share"), "Dorvotec", "host_config")


class Page(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = "<!doctype html><title>Dorvotec</title><h1>Dorvotec</h1>".encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, fmt, *args):
        pass


def main():
    os.makedirs(host_config, exist_ok=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Page)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    files = {"dorvotec.port": str(server.server_address[1]), "dorvotec.pid": str(os.getpid())}
    for name, text in files.items():
        with open(os.path.join(host_config, name), "w", encoding="utf-8") as f:
            f.write(text)
    signal = os.path.join(host_config, "stop_local_tray.signal")
    while not os.path.exists(signal):
        time.sleep(0.3)
    server.shutdown()
    for name in files:
        try:
            os.remove(os.path.join(host_config, name))
        except OSError:
            pass


if __name__ == "__main__":
    main()
