"""TropoScope's local service: the status that the desktop host polls and the page its window shows."""
import http.server
import json
import os
import sys
import time

APP_DIR = os.path.dirname(os.path.abspath(__file__))
DATA_DIR = os.environ["TROPOSCOPE_DATA_DIR"]
LOG_PATH = os.path.join(DATA_DIR, "TropoScope.log")
ADDRESS = ("127.0.0.1", 8765)


def log(message):
    # The host's own line format, so both write one readable TropoScope.log.
    with open(LOG_PATH, "a", encoding="utf-8") as handle:
        handle.write(time.strftime("%Y-%m-%d %H:%M:%S") + " " + message + "\n")


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/status":
            self.answer("application/json", json.dumps({"status": "ready"}).encode("utf-8"))
        elif self.path == "/index.html":
            with open(os.path.join(APP_DIR, "index.html"), "rb") as page:
                self.answer("text/html; charset=utf-8", page.read())
        else:
            self.send_error(404)

    def answer(self, content_type, body):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        # Requests go to the log file; the host shows no console for stderr.
        log("service " + format % args)


def main():
    os.makedirs(DATA_DIR, exist_ok=True)
    try:
        server = http.server.ThreadingHTTPServer(ADDRESS, Handler)
    except OSError as exc:
        log("service cannot listen on %s:%d: %s" % (ADDRESS + (exc,)))
        return 1
    log("service listening on http://%s:%d" % ADDRESS)
    server.serve_forever()
    return 0


if __name__ == "__main__":
    sys.exit(main())
