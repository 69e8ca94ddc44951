#!/usr/bin/env python3
"""Stand-in for the Stripe API, a billing service that can't be reached here: only the calls the
shop makes (customer search and create, checkout session create and retrieve, subscription
cancel), kept in memory. Sessions stay unpaid; only a test's own call to
POST /_test/checkout/sessions/<id>/pay marks one paid."""
import argparse, json, re, secrets, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qsl

customers, sessions, subscriptions = {}, {}, {}


def new_id(prefix):
    return prefix + "_" + secrets.token_hex(12)


def parse_form(text):
    """Stripe's form encoding (a[b][0][c]=v) as nested dicts; dicts with index keys become lists."""
    root = {}
    for name, value in parse_qsl(text, keep_blank_values=True):
        keys = re.findall(r"[^\[\]]+", name)
        node = root
        for key in keys[:-1]:
            node = node.setdefault(key, {})
        node[keys[-1]] = value

    def lists(node):
        if not isinstance(node, dict):
            return node
        node = {k: lists(v) for k, v in node.items()}
        if node and all(k.isdigit() for k in node):
            return [node[k] for k in sorted(node, key=int)]
        return node
    return lists(root)


def search(query):
    """Evaluates clauses such as email:'a' AND metadata['CF']:'b' against the customers."""
    clauses = re.findall(r"(email|metadata\['([^']+)'\]):'((?:[^'\\]|\\.)*)'", query)
    found = []
    for customer in customers.values():
        matches = True
        for field, meta_key, value in clauses:
            value = value.replace("\\'", "'")
            actual = customer["metadata"].get(meta_key) if meta_key else customer.get("email")
            matches = matches and actual == value
        if clauses and matches:
            found.append(customer)
    return found


def amount(line_item):
    price = line_item.get("price_data", {})
    return int(price.get("unit_amount", 0)) * int(line_item.get("quantity", 1))


class Handler(BaseHTTPRequestHandler):
    key = None

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_DELETE(self):
        self.route("DELETE")

    def route(self, method):
        url = urlparse(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        form = parse_form(self.rfile.read(length).decode() if length else url.query)
        path = url.path.rstrip("/")
        test_pay = re.fullmatch(r"/_test/checkout/sessions/([^/]+)/pay", path)
        if test_pay and method == "POST":
            return self.pay(test_pay.group(1))
        page = re.fullmatch(r"/pay/([^/]+)", path)
        if page and page.group(1) in sessions:
            return self.checkout_page(sessions[page.group(1)])
        if self.headers.get("Authorization") != "Bearer " + self.key:
            return self.error(401, "Invalid API Key provided.", "invalid_request_error")

        if method == "GET" and path == "/v1/customers/search":
            data = search(form.get("query", ""))
            return self.answer({"object": "search_result", "data": data, "has_more": False,
                                "url": "/v1/customers/search", "next_page": None})
        if method == "POST" and path == "/v1/customers":
            customer = {"id": new_id("cus"), "object": "customer", "email": form.get("email"),
                        "name": form.get("name"), "phone": form.get("phone"),
                        "address": form.get("address"), "metadata": form.get("metadata", {}),
                        "created": int(time.time())}
            customers[customer["id"]] = customer
            return self.answer(customer)
        if method == "POST" and path == "/v1/checkout/sessions":
            return self.create_session(form)
        match = re.fullmatch(r"/v1/checkout/sessions/([^/]+)", path)
        if method == "GET" and match and match.group(1) in sessions:
            return self.answer(sessions[match.group(1)])
        match = re.fullmatch(r"/v1/subscriptions/([^/]+)", path)
        if match and match.group(1) in subscriptions:
            subscription = subscriptions[match.group(1)]
            if method == "DELETE":
                subscription.update(status="canceled", canceled_at=int(time.time()))
            return self.answer(subscription)
        return self.error(404, "No such resource: " + path, "invalid_request_error")

    def create_session(self, form):
        if form.get("customer") not in customers:
            return self.error(400, "No such customer: '%s'" % form.get("customer"), "invalid_request_error")
        session_id = new_id("cs_test")
        line_items = form.get("line_items", [])
        session = {
            "id": session_id, "object": "checkout.session", "customer": form.get("customer"),
            "mode": form.get("mode"), "payment_status": "unpaid", "status": "open",
            "payment_method_types": form.get("payment_method_types", []),
            "amount_total": sum(amount(item) for item in line_items), "currency": "eur",
            "line_items": {"object": "list", "data": [
                {"object": "item", "quantity": int(item.get("quantity", 1)), "amount_total": amount(item),
                 "description": item.get("price_data", {}).get("product_data", {}).get("name"),
                 "price": {"object": "price", "unit_amount": int(item["price_data"]["unit_amount"]),
                           "currency": item["price_data"].get("currency"),
                           "recurring": item["price_data"].get("recurring")}}
                for item in line_items]},
            "metadata": form.get("metadata", {}),
            "success_url": form.get("success_url", "").replace("{CHECKOUT_SESSION_ID}", session_id),
            "cancel_url": form.get("cancel_url"),
            "subscription": None, "payment_intent": None,
            "url": "http://%s:%d/pay/%s" % (*self.server.server_address, session_id),
        }
        sessions[session_id] = session
        return self.answer(session)

    def pay(self, session_id):
        session = sessions.get(session_id)
        if session is None:
            return self.error(404, "No such checkout.session", "invalid_request_error")
        session.update(payment_status="paid", status="complete")
        if session["mode"] == "subscription" and not session["subscription"]:
            subscription = {"id": new_id("sub"), "object": "subscription", "status": "active",
                            "customer": session["customer"], "metadata": session["metadata"]}
            subscriptions[subscription["id"]] = subscription
            session["subscription"] = subscription["id"]
        return self.answer(session)

    def checkout_page(self, session):
        """What a customer who follows the session's url sees: the session stays unpaid."""
        html = ("<html><body><h1>Stripe stand-in</h1><p>Amount: %.2f EUR (%s). No payment can be made here.</p>"
                "<p><a href='%s'>Back to the shop</a> | <a href='%s'>Cancel</a></p></body></html>"
                % (session["amount_total"] / 100, session["mode"], session["success_url"], session["cancel_url"]))
        self.send(200, html.encode(), "text/html; charset=utf-8")

    def answer(self, body, code=200):
        self.send(code, json.dumps(body).encode(), "application/json")

    def send(self, code, data, content_type):
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Request-Id", new_id("req"))
        self.end_headers()
        self.wfile.write(data)

    def error(self, code, message, kind):
        return self.answer({"error": {"message": message, "type": kind}}, code)

    def log_message(self, *a):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--key", required=True)
    args = parser.parse_args()
    Handler.key = args.key
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
