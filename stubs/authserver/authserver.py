"""Stand-in for the seal platform's server that sealClient talks to (the real one is not available here).

Covers sign-in (/auth/getToken), user and UKey status, QR-code login and signing grants, seal lists and
signing (/auth/qrCode*), seal images (/GetCurSeal) and file upload (/upload). Users, seals and keys come
from data.json beside this script; tokens, QR codes, grants and UKey authorisations live in memory only,
so a restart forgets them. There is no phone: every QR code counts as scanned at once by data.json's qrUser.
Uploaded files are stored in uploads/ beside this script.

Run:  python3 stubs/authserver/authserver.py [port]     (default port 18090, binds 127.0.0.1 only)
"""
import base64, hashlib, hmac, json, os, secrets, sys, threading, time
from email import policy
from email.parser import BytesParser
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "data.json"), encoding="utf-8") as f:
    DATA = json.load(f)
USERS = DATA["users"]
TOKENS = set()
LOGIN_QR = {}  # uniqueId -> userId (QR-code login)
SIGN_QR = {}   # uniqueId -> userId (signing grant)
UKEY = {system: set(ids) for system, ids in DATA["ukeyUsers"].items()}
LOCK = threading.Lock()


def ok(data=None):
    return {"code": 0, "msg": "成功", "data": data}


def err(code, msg):
    return {"code": code, "msg": msg}


def new_qr(table, user_id, kind):
    uid = secrets.token_hex(16)
    with LOCK:
        table[uid] = user_id
    return ok({"uniqueId": uid, "qrCode": "sealplatform://%s/%s" % (kind, uid)})


def get_token(b):
    if b.get("appKey") != DATA["appKey"] or b.get("appSecret") != DATA["appSecret"]:
        return err(4301, "appKey或appSecret错误")
    token = secrets.token_hex(16)
    with LOCK:
        TOKENS.add(token)
    return ok({"token": token})


def user_status(b):
    user = USERS.get(b.get("userId"))
    return ok(user["status"] if user else 0)


def ukey_status(b):
    uid = b.get("userId")
    if uid in UKEY.get(b.get("system"), ()):
        return ok(1)
    return ok(3 if uid in USERS else 0)


def ukey_add(b):
    with LOCK:
        UKEY.setdefault(b.get("system"), set()).add(b.get("userId"))
    return ok(1)


def login_result(b):
    if b.get("uniqueId") not in LOGIN_QR:
        return err(5001, "二维码已失效")
    return ok({"qrStatus": "1", "userId": LOGIN_QR[b["uniqueId"]], "expire": int(time.time()) + 3600})


def seal_list(b):
    seals = USERS.get(b.get("userId"), {}).get("seals", [])
    return ok([{k: s[k] for k in ("sealId", "sealName", "sealBase64")} for s in seals])


def sign_result(b):
    if b.get("uniqueId") not in SIGN_QR:
        return err(5002, "签署二维码已失效")
    return ok({"qrStatus": "1", "grantType": 1, "grantVal": DATA["grantCount"]})


def seal_sign(b):
    user = USERS.get(b.get("userId"))
    if not user:
        return err(5003, "用户不存在")
    mac = hmac.new(user["secret"].encode(), str(b.get("signData", "")).encode("utf-8"), hashlib.sha256)
    return ok({"signRet": base64.b64encode(mac.digest()).decode(), "publicCert": user["cert"]})


AUTH = {
    "/auth/getUserStatus": user_status,
    "/auth/getUkeyUserStatus": ukey_status,
    "/auth/addUkeyUserAuth": ukey_add,
    "/auth/qrCodeLogin": lambda b: new_qr(LOGIN_QR, DATA["qrUser"], "login"),
    "/auth/qrCodeLoginResult": login_result,
    "/auth/qrCodeSealList": seal_list,
    "/auth/qrCodeSign": lambda b: new_qr(SIGN_QR, b.get("userId"), "sign"),
    "/auth/qrCodeSignResult": sign_result,
    "/auth/qrCodeSealSign": seal_sign,
    "/auth/qrCodeStopSign": lambda b: ok(),
}


def cur_seal(b):
    for user in USERS.values():
        for s in user.get("seals", []):
            if s["sealId"] == b.get("S_ID"):
                return "DataBegin::0::%s::DataEnd" % s["sealBase64"]
    return "DataBegin::1::印章不存在::DataEnd"


def upload(ctype, body):
    msg = BytesParser(policy=policy.default).parsebytes(b"Content-Type: " + ctype.encode() + b"\r\n\r\n" + body)
    for part in msg.iter_parts() if msg.is_multipart() else []:
        if part.get_param("name", header="content-disposition") != "file":
            continue
        name = part.get_filename() or ""
        name = name.encode("utf-8", "surrogateescape").decode("utf-8", "replace")  # raw UTF-8 names
        name = os.path.basename(name.replace("\\", "/"))
        if name in ("", ".", ".."):
            break
        content = part.get_payload(decode=True) or b""
        os.makedirs(os.path.join(HERE, "uploads"), exist_ok=True)
        with open(os.path.join(HERE, "uploads", name), "wb") as f:
            f.write(content)
        return ok({"fileName": name, "size": len(content)})
    return err(4000, "缺少文件字段file")


class Handler(BaseHTTPRequestHandler):
    def send(self, status, text, ctype="application/json"):
        raw = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if path == "/upload":
            return self.reply(upload(self.headers.get("Content-Type", ""), body))
        try:
            b = json.loads(body.decode("utf-8") or "{}")
            b = b if isinstance(b, dict) else {}
        except ValueError:
            b = {}
        if path == "/GetCurSeal":
            return self.send(200, cur_seal(b), "text/plain")
        if path == "/auth/getToken":
            return self.reply(get_token(b))
        if path in AUTH:
            if self.headers.get("token") not in TOKENS:
                return self.reply(err(4304, "token无效"))
            return self.reply(AUTH[path](b))
        self.reply(err(404, "接口不存在: " + path), 404)

    def reply(self, obj, status=200):
        self.send(status, json.dumps(obj, ensure_ascii=False))

    def log_message(self, fmt, *args):
        sys.stderr.write("%s\n" % (fmt % args))


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 18090
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("authserver stand-in on http://127.0.0.1:%d" % port, file=sys.stderr)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
