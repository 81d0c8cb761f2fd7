"""Stand-in for the Interswitch passport (token) and safetoken enrolment services.

Usage: python3 interswitch.py PORT CLIENT_ID CLIENT_SECRET
POST /passport/oauth/token  (HTTP Basic client id:secret, grant_type=client_credentials) -> new bearer token
POST /api/v1/safetoken/cardholder  (Bearer token, SafetokenEntries JSON) -> AddCardHolderResponse XML
"""
import base64, json, re, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, CLIENT_ID, CLIENT_SECRET = int(sys.argv[1]), sys.argv[2], sys.argv[3]
CONTRACT = "http://schemas.datacontract.org/2004/07/TechQuest.Framework.ServiceFramework.Contract"
tokens, cardholders, lock = set(), {}, threading.Lock()


def judge(entry):
    """The response code for one card holder's record."""
    expiry = str(entry.get("expiryDate", ""))
    mobiles = [str(entry.get(k, "")) for k in ("primaryMobileNumber", "secondaryMobileNumber")]
    if (not entry.get("lastName") or not entry.get("othernames") or "@" not in str(entry.get("email") or "")
            or not re.fullmatch(r"\d{16,19}", str(entry.get("cardPan", "")))
            or not re.fullmatch(r"\d{2}(0[1-9]|1[0-2])", expiry)
            or not all(re.fullmatch(r"234\d{10}", m) for m in mobiles)):
        return 10002, "Customer Data Incorrect"
    with lock:
        if entry["cardPan"] in cardholders:
            return 10001, "Card holder already enrolled"
        cardholders[entry["cardPan"]] = entry
    return 90000, "Successful"


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        auth = self.headers.get("Authorization", "")
        if self.path == "/passport/oauth/token":
            good = "Basic " + base64.b64encode(f"{CLIENT_ID}:{CLIENT_SECRET}".encode()).decode()
            if auth != good or b"grant_type=client_credentials" not in body:
                return self.answer(401, '{"error":"invalid_client"}', "application/json")
            token = secrets.token_hex(24)
            with lock:
                tokens.add(token)
            return self.answer(200, json.dumps({"access_token": token, "token_type": "bearer", "expires_in": 3600}), "application/json")
        if self.path == "/api/v1/safetoken/cardholder":
            if not auth.startswith("Bearer ") or auth[7:] not in tokens:
                return self.answer(401, "", "text/plain")
            code, description = judge(json.loads(body))
            xml = ('<AddCardHolderResponse xmlns="http://services.interswitchng.com/"><AddCardHolderResult>'
                   f'<ResponseCode xmlns="{CONTRACT}">{code}</ResponseCode>'
                   f'<ResponseDescription xmlns="{CONTRACT}">{description}</ResponseDescription>'
                   '</AddCardHolderResult></AddCardHolderResponse>')
            return self.answer(200, xml, "application/xml")
        self.answer(404, "", "text/plain")


ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
