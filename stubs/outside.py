#!/usr/bin/env python3
"""Stand-in for the outside servers the toolbox (WelriVik) talks to; it is not those servers.

One HTTP proxy on 127.0.0.1. Mono sends every web request through the proxy named in http_proxy, so the
program keeps its own addresses. For a CONNECT to a host named in HOSTS it answers TLS itself, with one
certificate made by openssl for all those host names (the start script trusts it for Mono), and serves
the request as that host. Hosts served:
  auth.example   the sign-in/licence server (Program.AuthServerUrl): refuses every login, registration
                 and refresh, with a message saying what it refused.
  updates.example  the update server (Program.UpdateManifestUrl): the files of the folder given with
                 --updates (update.json and the new exe it names).
  myip.ipip.net  the IP look-up (WelcomeWeather): the place of the weather table given with --weather.
  wttr.in        the weather service (WelcomeWeather): a city's row of that table; other cities not found.
A new host is one function (request, body) -> (status, content type, bytes) added to HOSTS, with its
start options added to the argument parser.

Usage: outside.py [--ready FILE] [--updates DIR] [--weather FILE]
The weather table FILE: its first line is the place the IP look-up reports for this machine (for example
"中国 河南 郑州"); each further line is "city,temperature in °C,description" (the description in the weather
service's English words, for example "郑州,21,Partly cloudy"); lines starting with # are skipped.
Writes "PORT CERTFILE" to FILE once it listens on a free port.
"""
import argparse, hashlib, http.server, json, os, ssl, subprocess, urllib.parse


def reply_json(obj):
    return 200, "application/json; charset=utf-8", json.dumps(obj, ensure_ascii=False).encode("utf-8")


def auth_host(req, body):
    """POST /api/login | /api/register | /api/refresh with a JSON body (AuthApi). It holds no accounts,
    card keys or tokens, so every answer is Ok false with the reason."""
    data = json.loads(body.decode("utf-8"))
    action = req.path.rsplit("/", 1)[-1]
    user = data.get("username") or "（空）"
    if action == "register":
        msg = "卡密 %s 无效或已被使用，账号 %s 注册被拒绝" % (data.get("card") or "（空）", user)
    elif action == "refresh":
        msg = "账号 %s 的登录凭证已失效，请重新登录" % user
    else:
        msg = "账号 %s 登录被拒绝：授权服务器没有该账号的有效授权" % user
    return reply_json({"Ok": False, "Message": msg})


def not_found(what):
    return 404, "text/plain; charset=utf-8", ("not found: " + what).encode("utf-8")


def updates_host(req, body):
    """GET /updates/NAME: the file NAME of the --updates folder, read when asked (UpdateChecker asks for
    update.json?t=..., UpdateProgressForm for the exe its url names)."""
    name = urllib.parse.unquote(req.path.split("?")[0].rsplit("/", 1)[-1])
    path = os.path.join(ARGS.updates or "", name)
    if not ARGS.updates or not name or not os.path.isfile(path):
        return not_found(req.path)
    with open(path, "rb") as f:
        data = f.read()
    return 200, "application/json; charset=utf-8" if name.endswith(".json") else "application/octet-stream", data


def ip_host(req, body):
    """GET / : the caller's address and the table's place, in the text line WelcomeWeather.ParseLocation reads."""
    if not WEATHER:
        return not_found(req.path)
    return 200, "text/plain; charset=utf-8", ("当前 IP：%s  来自于：%s\n" % (req.client_address[0], WEATHER[0])).encode("utf-8")


def weather_host(req, body):
    """GET /CITY?format=j1 : the city's row in the JSON shape WelcomeWeather reads (current_condition temp_C and
    weatherDesc, nearest_area areaName). No city means the place's city, as the service locates the caller."""
    city = urllib.parse.unquote(req.path.split("?")[0].strip("/")) or (WEATHER[0].split(" ")[-1] if WEATHER else "")
    row = WEATHER[1].get(city) if WEATHER else None
    if row is None:
        return not_found("Unknown location: " + city)
    return reply_json({"current_condition": [{"temp_C": row[0], "weatherDesc": [{"value": row[1]}]}],
                       "nearest_area": [{"areaName": [{"value": city}]}]})


def load_weather(path):
    """(place, {city: (temperature, description)}) from the --weather table."""
    lines = [l.strip() for l in open(path, encoding="utf-8") if l.strip() and not l.startswith("#")]
    rows = {}
    for l in lines[1:]:
        city, temp, desc = [x.strip() for x in l.split(",", 2)]
        rows[city] = (str(int(temp)), desc)
    return lines[0], rows


HOSTS = {
    "auth.example": auth_host,
    "updates.example": updates_host,
    "myip.ipip.net": ip_host,
    "wttr.in": weather_host,
}
ARGS = None  # the parsed start options, for hosts that take some
WEATHER = None  # the --weather table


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
        self.wfile.write(data)

    do_GET = do_POST = serve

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
    """A self-signed certificate for the served host names, made once per set of names. Its subject names the set:
    Mono's trust store files a certificate under its subject, so one subject for all sets lets a stand-in with
    other hosts, started meanwhile on this machine, replace this one's trust."""
    d = os.path.join(os.path.expanduser("~"), ".cache", "outside-stub")
    os.makedirs(d, exist_ok=True)
    key = hashlib.sha1(" ".join(sorted(names)).encode()).hexdigest()[:12]
    base = os.path.join(d, "stand-in-" + key)
    if not os.path.exists(base + ".crt"):
        san = ",".join("DNS:" + n for n in sorted(names))
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=outside stand-in " + key, "-keyout", base + ".key", "-out", base + ".crt",
                        "-addext", "subjectAltName=" + san, "-addext", "basicConstraints=critical,CA:TRUE"],
                       check=True, capture_output=True)
    return base + ".crt", base + ".key"


def main():
    ap = argparse.ArgumentParser(description="outside servers stand-in (HTTP proxy)")
    ap.add_argument("--ready", help='file that gets "PORT CERTFILE" once listening')
    ap.add_argument("--updates", help="folder served by the update host")
    ap.add_argument("--weather", help="weather table file (see above)")
    global ARGS, WEATHER
    args = ARGS = ap.parse_args()
    if args.weather:
        WEATHER = load_weather(args.weather)
    crt, key = certificate(HOSTS)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 0), Proxy)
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
