"""Runs bin/TropoScope.exe under mono on the display that xvfb-run gives the test run, and
app/server.py on its own."""
import os
import shutil
import socket
import subprocess
import sys
import time
import urllib.error
import urllib.request

import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, "bin", "TropoScope.exe")


def run_host(args, dismiss_message=False, **env):
    host = subprocess.Popen(["mono", EXE] + args, env=dict(os.environ, **env))
    if dismiss_message:
        # The message box's title is "TropoScope" alone; the main window's is "TropoScope 144".
        subprocess.run(["xdotool", "search", "--sync", "--onlyvisible", "--name", "^TropoScope$"], check=True, timeout=120)
        # A key pressed while the box is still opening can be lost, so it is pressed until the host ends.
        for attempt in range(240):
            subprocess.run(["xdotool", "key", "Return"], check=True)
            try:
                return host.wait(timeout=0.5)
            except subprocess.TimeoutExpired:
                pass
    return host.wait(timeout=120)


def get(path):
    try:
        with urllib.request.urlopen("http://127.0.0.1:8765" + path, timeout=5) as response:
            return response.status, response.headers["Content-Type"], response.read().decode()
    except urllib.error.HTTPError as error:
        return error.code, None, None


def service_answers():
    try:
        socket.create_connection(("127.0.0.1", 8765), timeout=2).close()
        return True
    except OSError:
        return False


@pytest.fixture
def root(tmp_path):
    shutil.copytree(os.path.join(ROOT, "app"), str(tmp_path / "app"))
    return tmp_path


def host_args(root):
    return [sys.executable, str(root / "app" / "server.py"), str(root / "data")]


def log_of(root):
    return (root / "data" / "TropoScope.log").read_text()


def test_wrong_parameter_count_shows_message_and_exits_2():
    assert run_host(["python3"], dismiss_message=True) == 2


def test_service_answers_status_page_and_404_and_logs(tmp_path):
    env = dict(os.environ, TROPOSCOPE_DATA_DIR=str(tmp_path / "data"))
    service = subprocess.Popen([sys.executable, "-B", os.path.join(ROOT, "app", "server.py")], env=env)
    try:
        for attempt in range(50):
            if service_answers():
                break
            time.sleep(0.1)
        status, content_type, body = get("/api/status")
        assert (status, content_type, body) == (200, "application/json", '{"status": "ready"}')
        status, content_type, body = get("/index.html")
        assert status == 200 and content_type.startswith("text/html") and "<h1>TropoScope 144</h1>" in body
        assert get("/missing")[0] == 404
    finally:
        service.terminate()
        service.wait()
    log = log_of(tmp_path)
    for line in ("service listening on http://127.0.0.1:8765", '"GET /api/status HTTP/1.1" 200', '"GET /missing HTTP/1.1" 404'):
        assert line in log


def test_window_shows_page_and_closing_stops_service(root):
    assert run_host(host_args(root), TROPOSCOPE_DESKTOP_SMOKE_SECONDS="2") == 0
    log = log_of(root)
    for line in ("native WebView2 host ready", '"GET /index.html HTTP/1.0" 200', "native WebView2 host closed"):
        assert line in log
    assert not service_answers()


def test_service_that_cannot_listen_stops_host_with_2(root):
    blocker = socket.socket()
    blocker.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    blocker.bind(("127.0.0.1", 8765))
    blocker.listen()
    try:
        assert run_host(host_args(root), dismiss_message=True) == 2
    finally:
        blocker.close()
    assert "service cannot listen on 127.0.0.1:8765" in log_of(root)


def test_browser_error_is_logged_and_closes_window_and_service(root):
    (root / "data").mkdir()
    (root / "data" / "webview-profile").write_text("a file where the profile folder belongs")
    assert run_host(host_args(root), dismiss_message=True) == 0
    log = log_of(root)
    assert "native WebView2 host error" in log and "native WebView2 host closed" in log
    assert not service_answers()
