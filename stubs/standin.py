#!/usr/bin/env python3
"""Stand-in for the three outside servers that CalmeTro names, served as one HTTP proxy on 127.0.0.1.

- the Seltelix Connect cloud (*.connect.seltelix.cloud): HTTPS through CONNECT, with the certificate
  that stubs/run made; the account, its host name and terminals come from stubs/terminals.json;
- the update server (www.updateserver.example): HTTPS through CONNECT too, files from STANDIN_UPDATES;
- the licence host (eft.licensing.example) and any other host: always refused.
"""
import base64
import gzip
import itertools
import json
import os
import ssl
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
CLOUD_SUFFIX = ".connect.seltelix.cloud"
UPDATE_HOST = "www.updateserver.example"
UPDATES = os.environ.get("STANDIN_UPDATES", os.path.join(HERE, "updates"))
FINISHED = ("SUCCESSFUL", "DECLINED", "VOID", "CANCELLED", "UNSUCCESSFUL")

with open(os.path.join(HERE, "terminals.json")) as f:
    ACCOUNT = json.load(f)
lock = threading.Lock()
ids = itertools.count(1)


class ApiError(Exception):
    def __init__(self, code, key, text):
        super().__init__(text)
        self.code, self.body = code, {"messages": {key: [text]}}


class Terminal:
    def __init__(self, data):
        self.data = data
        self.sale = None        # the transaction that runs now
        self.last = None        # the last finished sale, for a DUPLICATE
        self.count = self.total = 0   # successful sales since the last Z_BALANCE or END_OF_DAY
        self.transactions, self.reports = {}, {}

    def view(self, base):
        busy = self.sale is not None and self.sale.result is None
        return dict(self.data, status="BUSY" if busy else self.data.get("status", "AVAILABLE"),
                    location=base + "/pac/terminals/" + self.data["tid"])


class Sale:
    """A sale that each poll moves one step on; the outcome follows from the request."""

    def __init__(self, terminal, request, location):
        self.terminal, self.request, self.location = terminal, request, location
        self.id = "%s-%d" % (terminal.data["tid"], next(ids))
        self.amount = request.get("amount") or 0
        self.cashback = request.get("amountCashback") or 0
        self.notifications, self.result, self.signature, self.fields = [], None, None, {}
        self.cancelled = False

    def step(self):
        if self.result:
            return
        if self.cancelled:
            return self.finish("CANCELLED", "CANCELLED", "Cancelled")
        if self.notifications and self.notifications[0] == "SIGNATURE_VERIFICATION":
            if self.signature is not None:
                if self.signature:
                    return self.finish("SUCCESSFUL", "APPROVED", "Approved", "SIGNATURE")
                return self.finish("VOID", "DECLINED", "Signature declined")
            return
        plan = ["TRANSACTION_STARTED", "PRESENT_CARD"] + (["SIGNATURE_VERIFICATION"] if self.amount > 10000 else ["PIN_ENTRY"])
        if len(self.notifications) < len(plan):
            self.notifications.insert(0, plan[len(self.notifications)])
        elif self.amount % 100 == 13:
            self.finish("DECLINED", "DECLINED", "Declined")
        else:
            self.finish("SUCCESSFUL", "APPROVED", "Approved", "PIN")

    def finish(self, result, notification, message, method="UNDEFINED"):
        self.notifications[:0] = ["TRANSACTION_FINISHED", notification]
        self.result = result
        ok = result == "SUCCESSFUL"
        auth = ("A" + self.id[-5:]) if ok else ""
        self.fields = {"transactionResult": result, "transactionType": "SALE", "amountBase": self.amount,
                       "amountCashBack": self.cashback, "amountTotal": self.amount + self.cashback,
                       "authCode": auth, "transactionId": self.id, "userMessage": message,
                       "cardHolderVerificationMethod": method,
                       "receiptLines": {copy: self.receipt(copy, result, auth) for copy in ("MERCHANT", "CUSTOMER")}}
        self.terminal.last = self
        if ok:
            self.terminal.count += 1
            self.terminal.total += self.amount + self.cashback

    def receipt(self, copy, result, auth):
        text = lambda value: {"type": "TEXT", "format": [], "value": value}
        lines = [text(copy + " COPY"), text("SALE " + self.id),
                 text("AMOUNT %s %d.%02d" % (self.request.get("currency", ""), self.amount // 100, self.amount % 100)),
                 {"type": "LINE_SEPARATOR_SINGLE", "format": []}, text(result)]
        if auth:
            lines.append(text("AUTH CODE " + auth))
        if result == "DECLINED":
            lines.append({"type": "BOX_DECLINE", "format": []})
        return lines

    def view(self):
        return dict(self.fields, requestId=self.id, location=self.location, notifications=self.notifications)


class Duplicate(Sale):
    """Repeats the terminal's last finished sale with its receipts; with none, UNSUCCESSFUL."""

    def step(self):
        if self.result:
            return
        last = self.terminal.last
        self.notifications = ["TRANSACTION_FINISHED", "TRANSACTION_STARTED"]
        if last is None:
            self.result = "UNSUCCESSFUL"
            self.fields = {"transactionResult": "UNSUCCESSFUL", "transactionType": "DUPLICATE",
                           "userMessage": "No transaction to repeat"}
        else:
            self.result = last.result
            self.fields = dict(last.fields, transactionType="DUPLICATE")


TERMINALS = {t["tid"]: Terminal(t) for t in ACCOUNT["terminals"]}


class Cloud:
    """The cloud API behind one request: method, path and body in, status and body out."""

    def __init__(self, host, headers):
        self.base = "https://" + host
        token = base64.b64encode(("%s:%s" % (ACCOUNT["tillName"], ACCOUNT["apiKey"])).encode()).decode()
        if headers.get("Authorization", "") != "basic " + token:
            raise ApiError(401, "authorization", "Till name or API key not valid")

    def serve(self, method, path, body):
        parts = path.strip("/").split("/")
        if parts[:2] != ["pac", "terminals"]:
            raise ApiError(404, "path", "No such resource " + path)
        if len(parts) == 2 and method == "GET":
            return 200, {"terminals": [t.view(self.base) for t in TERMINALS.values()]}
        terminal = TERMINALS.get(parts[2])
        if terminal is None:
            raise ApiError(404, "tid", "Terminal %s not found" % parts[2])
        location = self.base + "/" + "/".join(parts[:3])
        rest = parts[3:]
        if not rest and method == "GET":
            return 200, terminal.view(self.base)
        if rest == ["transactions"] and method == "POST":
            return self.start_transaction(terminal, location, body)
        if rest == ["reports"] and method == "POST":
            return self.start_report(terminal, location, body)
        if len(rest) >= 2 and rest[0] == "transactions" and rest[1] in terminal.transactions:
            return self.transaction(terminal.transactions[rest[1]], method, rest[2:], body)
        if len(rest) == 2 and rest[0] == "reports" and rest[1] in terminal.reports and method == "GET":
            return self.report(terminal, terminal.reports[rest[1]])
        raise ApiError(404, "path", "No such resource " + path)

    def start_transaction(self, terminal, location, request):
        kind = request.get("transactionType")
        if kind == "SALE" and not (request.get("amount") or 0) > 0:
            raise ApiError(400, "amount", "Amount must be above 0")
        if kind not in ("SALE", "DUPLICATE"):
            raise ApiError(400, "transactionType", "Transaction type %s not supported" % kind)
        if terminal.sale is not None and terminal.sale.result is None:
            raise ApiError(400, "terminal", "Terminal %s is BUSY" % terminal.data["tid"])
        sale = (Duplicate if kind == "DUPLICATE" else Sale)(terminal, request, None)
        sale.location = location + "/transactions/" + sale.id
        terminal.sale = terminal.transactions[sale.id] = sale
        return 201, {"requestId": sale.id, "location": sale.location}

    def transaction(self, sale, method, rest, body):
        if not rest and method == "GET":
            sale.step()
            return 200, sale.view()
        if not rest and method == "DELETE":
            if sale.result:
                raise ApiError(400, "transaction", "Transaction has already finished")
            sale.cancelled = True
            return 204, None
        if rest == ["signature"] and method == "PUT":
            if sale.result or not sale.notifications or sale.notifications[0] != "SIGNATURE_VERIFICATION":
                raise ApiError(400, "signature", "No signature is awaited")
            sale.signature = bool(body.get("accepted"))
            return 200, {"messages": {"status": ["Signature " + ("accepted" if sale.signature else "declined")]}}
        raise ApiError(404, "path", "No such resource")

    def start_report(self, terminal, location, request):
        kind = request.get("reportType")
        if kind not in ("X_BALANCE", "Z_BALANCE", "BANKING", "END_OF_DAY"):
            raise ApiError(400, "reportType", "Report type %s not supported" % kind)
        rid = "R%d" % next(ids)
        report = {"requestId": rid, "location": location + "/reports/" + rid, "reportType": kind, "polls": 0}
        terminal.reports[rid] = report
        return 201, {"requestId": rid, "location": report["location"]}

    def report(self, terminal, report):
        report["polls"] += 1
        view = {k: report[k] for k in ("requestId", "location", "reportType")}
        if report["polls"] == 1 and "lines" not in report:
            return 200, dict(view, notifications=["REPORT_STARTED"])
        if "lines" not in report:
            report["lines"] = [{"type": "TEXT", "format": [], "value": v} for v in (
                report["reportType"] + " " + terminal.data["tid"],
                "SALES %d" % terminal.count, "TOTAL %d.%02d" % (terminal.total // 100, terminal.total % 100))]
            if report["reportType"] in ("Z_BALANCE", "END_OF_DAY"):
                terminal.count = terminal.total = 0
        return 200, dict(view, reportResult="COMPLETED", reportLines=report["lines"],
                         notifications=["REPORT_FINISHED", "REPORT_STARTED"])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 60
    tls = None      # the ssl context of the cloud, set in main()

    def log_message(self, format, *args):
        pass

    def reply(self, code, body=None, ctype="application/json"):
        data = b"" if body is None else body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        if code != 204:
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_CONNECT(self):
        host, _, port = self.path.partition(":")
        if not (host.endswith(CLOUD_SUFFIX) or host == UPDATE_HOST) or port != "443":
            self.reply(403, b"refused", "text/plain")
            self.close_connection = True
            return
        self.send_response(200, "Connection established")
        self.end_headers()
        self.close_connection = True
        try:
            tunnel = self.tls.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            return
        CloudHandler(tunnel, self.client_address, self.server)

    def do_GET(self):
        # Plain http reaches no host here: the cloud and the update server are served over https.
        self.reply(502, b"no such host here", "text/plain")

    do_POST = do_PUT = do_DELETE = do_GET

    def serve_update(self):
        parts = urlsplit(self.path).path.strip("/").split("/")
        if len(parts) != 3 or parts[0] != "updates" or ".." in parts:
            self.reply(404, b"not found", "text/plain")
            return
        product, name = parts[1], parts[2]
        name = "toc.xml" if name == "gettoc.php" else name
        path = os.path.join(UPDATES, product, name)
        if os.path.isfile(path):
            with open(path, "rb") as f:
                self.reply(200, f.read(), "application/octet-stream")
        elif name.endswith(".gz") and os.path.isfile(path[:-3]):
            with open(path[:-3], "rb") as f:
                self.reply(200, gzip.compress(f.read()), "application/octet-stream")
        else:
            self.reply(404, b"not found", "text/plain")


class CloudHandler(Handler):
    """The requests that arrive inside a CONNECT tunnel: the update server's, else the cloud's."""

    def handle_cloud(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        host = self.headers.get("Host", "").split(":")[0]
        if host == UPDATE_HOST:
            return self.serve_update()
        if host != ACCOUNT["hostName"] + CLOUD_SUFFIX:
            # As at the cloud's front server, a host with no account gets a page, not the API's JSON.
            return self.reply(404, b"<html><body><h1>404 Not Found</h1></body></html>", "text/html")
        try:
            with lock:
                cloud = Cloud(host, self.headers)
                code, body = cloud.serve(self.command, urlsplit(self.path).path, json.loads(raw or b"{}"))
        except ApiError as e:
            code, body = e.code, e.body
        except ValueError:
            code, body = 400, {"messages": {"body": ["Body is not JSON"]}}
        self.reply(code, body)

    do_GET = do_POST = do_PUT = do_DELETE = handle_cloud


def main():
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.environ["STANDIN_CERT"], os.environ["STANDIN_KEY"])
    Handler.tls = context
    server = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("STANDIN_PORT", "8899"))), Handler)
    server.daemon_threads = True
    server.serve_forever()


if __name__ == "__main__":
    main()
