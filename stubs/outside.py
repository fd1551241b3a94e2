#!/usr/bin/env python3
"""Stand-in for the outside servers the toolbox (002_WelriVik) talks to; it is not those servers.

One HTTP proxy on 127.0.0.1. Mono sends every web request through the proxy named in http_proxy, so the
program keeps its own addresses. For a CONNECT to a host named in HOSTS it answers TLS itself, with one
certificate made by openssl for all those host names (the start script trusts it for Mono), and serves
the request as that host. Hosts served:
  auth.example   the sign-in/licence server (Program.AuthServerUrl): refuses every login, registration
                 and refresh, with a message saying what it refused.
A new host is one function (request, body) -> (status, content type, bytes) added to HOSTS, with its
start options added to the argument parser.

Usage: outside.py [--port N] [--ready FILE]
Writes "PORT CERTFILE" to FILE once it listens (port 0, the default, takes a free port).
"""
import argparse, hashlib, http.server, json, os, ssl, subprocess


def reply_json(obj, status=200):
    return status, "application/json; charset=utf-8", json.dumps(obj, ensure_ascii=False).encode("utf-8")


def auth_host(req, body):
    """POST /api/login | /api/register | /api/refresh with a JSON body (AuthApi). It holds no accounts,
    card keys or tokens, so whatever it is sent, the answer is Ok false with the reason."""
    try:
        data = json.loads(body.decode("utf-8") or "{}")
    except ValueError:
        return reply_json({"Ok": False, "Message": "请求格式错误"}, 400)
    action = req.path.split("?")[0].rstrip("/").rsplit("/", 1)[-1]
    user = data.get("username") or "（空）"
    if req.command != "POST" or action not in ("login", "register", "refresh"):
        return reply_json({"Ok": False, "Message": "未知接口：" + req.command + " " + req.path}, 404)
    if action == "login":
        msg = "账号 %s 登录被拒绝：授权服务器没有该账号的有效授权" % user
    elif action == "register":
        msg = "卡密 %s 无效或已被使用，账号 %s 注册被拒绝" % (data.get("card") or "（空）", user)
    else:
        msg = "账号 %s 的登录凭证已失效，请重新登录" % user
    return reply_json({"Ok": False, "Message": msg})


HOSTS = {
    "auth.example": auth_host,
}
ARGS = None  # the parsed start options, for hosts that take some


class Host(http.server.BaseHTTPRequestHandler):
    """Serves the requests inside one TLS tunnel as the host named in the CONNECT."""
    protocol_version = "HTTP/1.1"

    def __init__(self, sock, addr, server, name):
        self.host_name = name
        super().__init__(sock, addr, server)

    def serve(self):
        n = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(n) if n else b""
        status, ctype, data = HOSTS[self.host_name](self, body)
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(data)

    do_GET = do_POST = do_HEAD = serve

    def log_message(self, fmt, *a):
        print("outside: %s %s" % (self.host_name, fmt % a), flush=True)


class Proxy(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        name = self.path.rsplit(":", 1)[0]
        if name not in HOSTS:
            self.send_error(502, "not served here: " + name)
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        try:
            tls = self.server.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            print("outside: TLS with %s failed: %s" % (name, e), flush=True)
            return
        Host(tls, self.client_address, self.server, name)

    def log_message(self, fmt, *a):
        print("outside: proxy " + fmt % a, flush=True)


def certificate(names):
    """A self-signed certificate for the served host names, made once per set of names."""
    d = os.path.join(os.path.expanduser("~"), ".cache", "outside-stub")
    os.makedirs(d, exist_ok=True)
    base = os.path.join(d, hashlib.sha1(" ".join(sorted(names)).encode()).hexdigest()[:12])
    if not os.path.exists(base + ".crt"):
        san = ",".join("DNS:" + n for n in sorted(names))
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=outside stand-in", "-keyout", base + ".key", "-out", base + ".crt",
                        "-addext", "subjectAltName=" + san, "-addext", "basicConstraints=critical,CA:TRUE"],
                       check=True, capture_output=True)
    return base + ".crt", base + ".key"


def main():
    ap = argparse.ArgumentParser(description="outside servers stand-in (HTTP proxy)")
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--ready", help='file that gets "PORT CERTFILE" once listening')
    global ARGS
    args = ARGS = ap.parse_args()
    crt, key = certificate(HOSTS)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Proxy)
    server.daemon_threads = True
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(crt, key)
    port = server.server_address[1]
    if args.ready:
        with open(args.ready + ".tmp", "w") as f:
            f.write("%d %s\n" % (port, crt))
        os.replace(args.ready + ".tmp", args.ready)
    print("outside: proxy on 127.0.0.1:%d, serving %s" % (port, " ".join(sorted(HOSTS))), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
