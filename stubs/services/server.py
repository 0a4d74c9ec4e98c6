#!/usr/bin/env python3
"""Stand-in for the online services DVD Tamer calls, for tests and offline use:
TMDb v3 (api.themoviedb.org), TheTVDB v4 (api4.thetvdb.com, login + bearer token),
TVmaze (api.tvmaze.com) and Azure AI Vision Image Analysis 4.0 "read" (any other host name).

It answers the requests DVDTamer.Core's clients send (TmdbClient, TvdbProvider, TvMazeProvider,
AzureOcrProvider), in the shapes those clients read. Catalogue answers are searched for real in
catalogue.json; the Azure part runs tesseract on the posted image. It serves HTTPS on the address
given (start.sh: 127.0.0.1:443, with a certificate for the real host names).

Usage: server.py CERT KEY [HOST] [PORT]
"""
import json
import os
import re
import secrets
import ssl
import subprocess
import sys
import tempfile
import unicodedata
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "catalogue.json"), encoding="utf-8") as f:
    CATALOGUE = json.load(f)
TOKENS = set()


def words(s):
    s = unicodedata.normalize("NFD", s or "")
    s = "".join(c for c in s if unicodedata.category(c) != "Mn").lower().replace("'", "")
    return re.findall(r"[a-z0-9]+", s)


def search(entries, name_of, query):
    """Entries whose name holds every word of the query (a word may be a prefix), closest first."""
    q = words(query)
    if not q:
        return []
    found = []
    for e in entries:
        n = words(name_of(e))
        if all(any(w == x or x.startswith(w) for x in n) for w in q):
            found.append((abs(len(n) - len(q)), e))
    return [e for _, e in sorted(found, key=lambda t: t[0])]


def year_of(date):
    return int(date[:4]) if date and len(date) >= 4 else None


def show_by(service, ident):
    return next((s for s in CATALOGUE["shows"] if str(s["ids"].get(service)) == str(ident)), None)


def movie_by(service, ident):
    return next((m for m in CATALOGUE["movies"] if str(m["ids"].get(service)) == str(ident)), None)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 60

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.headers.get("Host", "-"), fmt % args))

    def reply(self, code, body):
        data = json.dumps(body).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def route(self, method):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        path = unquote(url.path)
        if host == "api.themoviedb.org":
            return self.tmdb(method, path, query)
        if host == "api4.thetvdb.com":
            return self.tvdb(method, path, query)
        if host == "api.tvmaze.com":
            return self.tvmaze(method, path, query)
        return self.azure(method, path, query)

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    # --- TMDb v3 ---------------------------------------------------------------------------
    def tmdb(self, method, path, query):
        auth = self.headers.get("Authorization", "")
        if not query.get("api_key") and not auth.startswith("Bearer "):
            return self.reply(401, {"success": False, "status_code": 7,
                                    "status_message": "Invalid API key: You must be granted a valid key."})
        m = re.fullmatch(r"/3/search/(movie|tv)", path)
        if m and method == "GET":
            if m.group(1) == "movie":
                hits = search(CATALOGUE["movies"], lambda e: e["title"], query.get("query", ""))
                if query.get("year"):
                    hits = [h for h in hits if year_of(h["release_date"]) == int(query["year"])]
                results = [{"id": h["ids"]["tmdb"], "title": h["title"], "release_date": h["release_date"],
                            "overview": h["overview"]} for h in hits]
            else:
                hits = search(CATALOGUE["shows"], lambda e: e["name"], query.get("query", ""))
                results = [{"id": h["ids"]["tmdb"], "name": h["name"], "first_air_date": h["premiered"],
                            "overview": h["overview"]} for h in hits]
            return self.reply(200, {"page": 1, "results": results, "total_pages": 1, "total_results": len(results)})
        m = re.fullmatch(r"/3/tv/(\d+)/season/(\d+)", path)
        if m and method == "GET":
            show = show_by("tmdb", m.group(1))
            eps = [e for e in show["episodes"] if e["season"] == int(m.group(2))] if show else []
            if not eps:
                return self.reply(404, {"success": False, "status_code": 34,
                                        "status_message": "The resource you requested could not be found."})
            return self.reply(200, {"season_number": int(m.group(2)), "episodes": [
                {"episode_number": e["number"], "season_number": e["season"], "name": e["name"]} for e in eps]})
        m = re.fullmatch(r"/3/movie/(\d+)", path)
        if m and method == "GET":
            movie = movie_by("tmdb", m.group(1))
            if movie is None:
                return self.reply(404, {"success": False, "status_code": 34,
                                        "status_message": "The resource you requested could not be found."})
            return self.reply(200, {"id": movie["ids"]["tmdb"], "title": movie["title"],
                                    "release_date": movie["release_date"], "runtime": movie["runtime"]})
        return self.reply(404, {"success": False, "status_code": 34, "status_message": "Not found."})

    # --- TheTVDB v4 ------------------------------------------------------------------------
    def tvdb(self, method, path, query):
        if path == "/v4/login" and method == "POST":
            try:
                key = json.loads(self.body() or b"{}").get("apikey")
            except ValueError:
                key = None
            if not key:
                return self.reply(401, {"status": "failure", "message": "InvalidAPIKey", "data": None})
            token = "standin-" + secrets.token_hex(16)
            TOKENS.add(token)
            return self.reply(200, {"status": "success", "data": {"token": token}})
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or auth[7:] not in TOKENS:
            return self.reply(401, {"status": "failure", "message": "Unauthorized", "data": None})
        if path == "/v4/search" and method == "GET":
            kind = query.get("type", "series")
            if kind == "movie":
                hits = search(CATALOGUE["movies"], lambda e: e["title"], query.get("query", ""))
                data = [{"tvdb_id": str(h["ids"]["tvdb"]), "name": h["title"], "type": "movie",
                         "year": str(year_of(h["release_date"])), "translations": {"eng": h["title"]}} for h in hits]
            else:
                hits = search(CATALOGUE["shows"], lambda e: e["name"], query.get("query", ""))
                data = [{"tvdb_id": str(h["ids"]["tvdb"]), "name": h["name"], "type": "series",
                         "year": str(year_of(h["premiered"])), "translations": {"eng": h["name"]}} for h in hits]
            if query.get("year"):
                data = [d for d in data if d["year"] == query["year"]]
            return self.reply(200, {"status": "success", "data": data})
        m = re.fullmatch(r"/v4/movies/(\d+)", path)
        if m and method == "GET":
            movie = movie_by("tvdb", m.group(1))
            if movie is None:
                return self.reply(404, {"status": "failure", "message": "NotFoundException", "data": None})
            return self.reply(200, {"status": "success", "data": {"id": movie["ids"]["tvdb"], "name": movie["title"],
                                                                  "runtime": movie["runtime"]}})
        m = re.fullmatch(r"/v4/series/(\d+)/episodes/default(?:/(\w+))?", path)
        if m and method == "GET":
            show = show_by("tvdb", m.group(1))
            if show is None:
                return self.reply(404, {"status": "failure", "message": "NotFoundException", "data": None})
            eps = show["episodes"]
            if "season" in query:
                eps = [e for e in eps if e["season"] == int(query["season"])]
            page, size = int(query.get("page", "0")), 500
            chunk = eps[page * size:(page + 1) * size]
            more = len(eps) > (page + 1) * size
            return self.reply(200, {"status": "success",
                                    "data": {"series": {"id": show["ids"]["tvdb"], "name": show["name"]},
                                             "episodes": [{"seasonNumber": e["season"], "number": e["number"],
                                                           "name": e["name"]} for e in chunk]},
                                    "links": {"prev": None, "self": self.path,
                                              "next": self.path.replace("page=%d" % page, "page=%d" % (page + 1)) if more else None}})
        return self.reply(404, {"status": "failure", "message": "NotFoundException", "data": None})

    # --- TVmaze ----------------------------------------------------------------------------
    def tvmaze(self, method, path, query):
        if path == "/search/shows" and method == "GET":
            hits = search(CATALOGUE["shows"], lambda e: e["name"], query.get("q", ""))
            return self.reply(200, [{"score": round(1.0 / (i + 1), 3),
                                     "show": {"id": h["ids"]["tvmaze"], "name": h["name"], "type": "Scripted",
                                              "language": "English", "premiered": h["premiered"]}}
                                    for i, h in enumerate(hits)])
        m = re.fullmatch(r"/shows/(\d+)/episodes", path)
        if m and method == "GET":
            show = show_by("tvmaze", m.group(1))
            if show is None:
                return self.reply(404, {"name": "Not Found", "message": "", "code": 0, "status": 404})
            specials = query.get("specials") == "1"
            out = []
            for e in show["episodes"]:
                # TVmaze files a special under a real season, without a number.
                if e["season"] == 0:
                    if specials:
                        out.append({"id": show["ids"]["tvmaze"] * 1000 + e["number"], "name": e["name"], "season": 1,
                                    "number": None, "type": "significant_special"})
                else:
                    out.append({"id": show["ids"]["tvmaze"] * 1000 + e["season"] * 100 + e["number"], "name": e["name"],
                                "season": e["season"], "number": e["number"], "type": "regular"})
            return self.reply(200, out)
        return self.reply(404, {"name": "Not Found", "message": "", "code": 0, "status": 404})

    # --- Azure AI Vision: Image Analysis 4.0 read --------------------------------------------
    def azure(self, method, path, query):
        if path != "/computervision/imageanalysis:analyze" or method != "POST":
            return self.reply(404, {"error": {"code": "404", "message": "Resource not found"}})
        if not self.headers.get("Ocp-Apim-Subscription-Key"):
            return self.reply(401, {"error": {"code": "401", "message": "Access denied due to invalid subscription key."}})
        if "read" not in query.get("features", "").split(","):
            return self.reply(400, {"error": {"code": "InvalidRequest", "message": "The features parameter must hold 'read'."}})
        image = self.body()
        fd, name = tempfile.mkstemp(suffix=".png")
        try:
            with os.fdopen(fd, "wb") as f:
                f.write(image)
            run = subprocess.run(["tesseract", name, "stdout", "-l", "eng", "--psm", "11", "tsv"],
                                 capture_output=True, text=True,
                                 env=dict(os.environ, OMP_THREAD_LIMIT="1"))
        finally:
            os.unlink(name)
        if run.returncode != 0:
            return self.reply(400, {"error": {"code": "InvalidImage", "message": "The image could not be read."}})
        width = height = 0
        lines = {}
        for row in run.stdout.splitlines()[1:]:
            c = row.split("\t")
            if len(c) < 12:
                continue
            if c[0] == "1":
                width, height = int(c[8]), int(c[9])
            if c[0] != "5" or not c[11].strip() or float(c[10]) < 0:
                continue
            x, y, w, h = (int(v) for v in c[6:10])
            lines.setdefault((c[1], c[2], c[3], c[4]), []).append(
                {"text": c[11].strip(), "confidence": round(float(c[10]) / 100, 3),
                 "boundingPolygon": [{"x": x, "y": y}, {"x": x + w, "y": y}, {"x": x + w, "y": y + h}, {"x": x, "y": y + h}]})
        out = []
        for ws in lines.values():
            xs = [p["x"] for w in ws for p in w["boundingPolygon"]]
            ys = [p["y"] for w in ws for p in w["boundingPolygon"]]
            out.append({"text": " ".join(w["text"] for w in ws),
                        "boundingPolygon": [{"x": min(xs), "y": min(ys)}, {"x": max(xs), "y": min(ys)},
                                            {"x": max(xs), "y": max(ys)}, {"x": min(xs), "y": max(ys)}],
                        "words": ws})
        return self.reply(200, {"modelVersion": "2023-10-01", "metadata": {"width": width, "height": height},
                                "readResult": {"blocks": [{"lines": out}] if out else []}})


class Server(ThreadingHTTPServer):
    """Hands each connection to its thread before the TLS handshake, so one slow client holds up no other."""
    daemon_threads = True
    context = None

    def get_request(self):
        sock, addr = self.socket.accept()
        return self.context.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), addr


def main():
    cert, key = sys.argv[1], sys.argv[2]
    host = sys.argv[3] if len(sys.argv) > 3 else "127.0.0.1"
    port = int(sys.argv[4]) if len(sys.argv) > 4 else 443
    server = Server((host, port), Handler)
    server.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.context.load_cert_chain(cert, key)
    server.serve_forever()


if __name__ == "__main__":
    main()
