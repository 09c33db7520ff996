#!/usr/bin/env python3
# STAND-IN for the three outside HTTPS hosts the installer talks to:
#   raw.githubusercontent.com       (update catalog modpack-version*.json, mod files)
#   github.com                      (release downloads: the new installer .exe, mod files)
#   telemetry.installer-service.example  (ModStats POST /v1/install)
# One loopback HTTPS server, Python 3 stdlib only. The Host header is ignored: every host name
# maps to the same folder, so https://<any host>/a/b.json serves <root>/a/b.json.
#   GET/HEAD: the file under <root> at the URL path (query string ignored), else 404.
#   POST:     the body is appended as one line (inner CR/LF become spaces) to <state>/posts.log,
#             answer 204. Any path.
# HTTP/1.1, every response carries Content-Length (HttpWebRequest reads ContentLength).
# Settings (argument, else environment variable, else default):
#   --port   STUB_HTTPS_PORT   443
#   --root   STUB_HTTPS_ROOT   <this folder>/www
#   --state  STUB_STATE_DIR    <this folder>/.state   (posts.log, server.log, https_server.pid)
#   --cert   STUB_HTTPS_CERT   <state>/server.crt     (made by setup-https.sh)
#   --key    STUB_HTTPS_KEY    <state>/server.key
import argparse, http.server, os, posixpath, ssl, sys, threading, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "stub-https/1"

    def log_message(self, fmt, *args):
        self.server.log("%s %s" % (self.client_address[0], fmt % args))

    def reply(self, code, body=b"", ctype="application/octet-stream", send_body=True):
        self.send_response(code)
        if code != 204:
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if send_body and code != 204:
            self.wfile.write(body)

    def local_file(self):
        path = urllib.parse.urlsplit(self.path).path
        parts = [p for p in posixpath.normpath(urllib.parse.unquote(path)).split("/") if p not in ("", ".", "..")]
        full = os.path.join(self.server.root, *parts) if parts else None
        return full if full and os.path.isfile(full) else None

    def send_file(self, send_body):
        full = self.local_file()
        if full is None:
            return self.reply(404, b"not found\n", "text/plain", send_body)
        size = os.path.getsize(full)
        ctype = "application/json" if full.endswith(".json") else "application/octet-stream"
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(size))
        self.end_headers()
        if send_body:
            with open(full, "rb") as f:
                while True:
                    chunk = f.read(262144)
                    if not chunk:
                        break
                    self.wfile.write(chunk)

    def do_GET(self):
        self.send_file(True)

    def do_HEAD(self):
        self.send_file(False)

    def do_POST(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    break
                body += self.rfile.read(size)
                self.rfile.readline()
        else:
            body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        line = body.decode("utf-8", "replace").replace("\r", " ").replace("\n", " ")
        with self.server.lock:
            with open(os.path.join(self.server.state, "posts.log"), "a", encoding="utf-8") as f:
                f.write(line + "\n")
        self.reply(204)


class Server(http.server.ThreadingHTTPServer):
    def finish_request(self, request, client_address):
        # TLS handshake in the worker thread, so one stuck client cannot block the others.
        request.settimeout(60)
        conn = self.context.wrap_socket(request, server_side=True)
        try:
            self.RequestHandlerClass(conn, client_address, self)
        finally:
            conn.close()

    def handle_error(self, request, client_address):
        self.log("error from %s: %r" % (client_address[0], sys.exc_info()[1]))

    def log(self, text):
        with self.lock:
            with open(os.path.join(self.state, "server.log"), "a", encoding="utf-8") as f:
                f.write(text + "\n")


def main():
    env = os.environ.get
    p = argparse.ArgumentParser(description="Loopback HTTPS stand-in: serves a folder, records POST bodies.")
    p.add_argument("--port", type=int, default=int(env("STUB_HTTPS_PORT", "443")))
    p.add_argument("--bind", default=env("STUB_HTTPS_BIND", "127.0.0.1"))
    p.add_argument("--root", default=env("STUB_HTTPS_ROOT", os.path.join(HERE, "www")))
    p.add_argument("--state", default=env("STUB_STATE_DIR", os.path.join(HERE, ".state")))
    p.add_argument("--cert", default=env("STUB_HTTPS_CERT"))
    p.add_argument("--key", default=env("STUB_HTTPS_KEY"))
    a = p.parse_args()
    state = os.path.abspath(a.state)
    os.makedirs(state, exist_ok=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(a.cert or os.path.join(state, "server.crt"), a.key or os.path.join(state, "server.key"))
    server = Server((a.bind, a.port), Handler)
    server.context, server.lock = context, threading.Lock()
    server.root, server.state = os.path.abspath(a.root), state
    with open(os.path.join(state, "https_server.pid"), "w") as f:
        f.write("%d\n" % os.getpid())
    server.log("listening on %s:%d, root %s" % (a.bind, a.port, server.root))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
