#!/usr/bin/env python3
"""Stand-in for the Google Places details API (place/details/json): answers the reviews of the
place id it is asked for from a JSON data file. REQUEST_DENIED for another key, NOT_FOUND for an
unknown place."""
import argparse, json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--data", required=True)
    args = parser.parse_args()
    with open(args.data, encoding="utf-8") as f:
        places = json.load(f)

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            url = urlparse(self.path)
            query = {k: v[0] for k, v in parse_qs(url.query).items()}
            if not url.path.endswith("/place/details/json"):
                return self.answer(404, {"status": "INVALID_REQUEST"})
            if query.get("key") != args.key:
                return self.answer(200, {"status": "REQUEST_DENIED", "error_message": "The provided API key is invalid."})
            place = places.get(query.get("placeid") or query.get("place_id"))
            if place is None:
                return self.answer(200, {"status": "NOT_FOUND"})
            fields = (query.get("fields") or "reviews").split(",")
            self.answer(200, {"status": "OK", "result": {k: v for k, v in place.items() if k in fields}})

        def answer(self, code, body):
            data = json.dumps(body).encode()
            self.send_response(code)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, *a):
            pass

    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
