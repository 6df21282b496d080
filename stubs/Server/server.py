#!/usr/bin/env python3
"""Stand-in for the vendor's services (Cognito, the hosted sign-in page, the account API, the update
feed, the live channel, cloud documents, the assistant), one small server on 127.0.0.1 for running and
testing Sign PDF here. The program reaches it when SIGNPDF_SERVER=http://127.0.0.1:PORT is set (CloudConfig).
The licence is ALWAYS refused: this server has no plans and no key to sign a licence with.
State lives in memory; cloud documents are kept in a folder (SIGNPDF_CLOUD_DIR, else a new temporary one).
Add a service by adding its handlers to ROUTES (or COGNITO for X-Amz-Target calls).

    python3 stubs/Server/server.py [PORT]      (default: the port of SIGNPDF_SERVER, else 8765; 0: a free one)
It prints its address as the first line.
"""
import base64, glob, hashlib, hmac, json, os, re, secrets, sys, tempfile, threading, time, urllib.parse, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SECRET = secrets.token_bytes(32)   # signs this server's own ID tokens
LOCK = threading.Lock()
USERS = {}      # uid -> {"email", "name", "signed_out": seconds before which its ID tokens are refused}
REFRESH = {}    # refresh token -> uid
CODES = {}      # authorization code -> (uid, code_challenge, redirect_uri)
DEVICES = {}    # uid -> {device id -> {"name", "publicKey"}}
LIVE = {}       # uid -> [socket] of open live channels


class Reply(Exception):
    def __init__(self, status, body=None, headers=None):
        self.status, self.body, self.headers = status, body, headers or {}


def b64u(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def unb64u(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def now_ms():
    return int(time.time() * 1000)


def user_for(email):
    uid = str(uuid.uuid5(uuid.NAMESPACE_URL, "signpdf-user:" + email.lower()))
    with LOCK:
        USERS.setdefault(uid, {"email": email, "name": email.split("@")[0].title(), "signed_out": 0})
    return uid


def id_token(uid):
    u, iat = USERS[uid], int(time.time())
    head = b64u(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
    body = b64u(json.dumps({"sub": uid, "email": u["email"], "email_verified": True, "name": u["name"],
                            "token_use": "id", "iat": iat, "exp": iat + 3600}).encode())
    sig = b64u(hmac.new(SECRET, f"{head}.{body}".encode(), hashlib.sha256).digest())
    return f"{head}.{body}.{sig}"


def caller(token):
    """The uid an ID token of this server stands for, or None (forged, expired, or signed out since)."""
    try:
        head, body, sig = token.split(".")
        good = b64u(hmac.new(SECRET, f"{head}.{body}".encode(), hashlib.sha256).digest())
        claims = json.loads(unb64u(body))
        user = USERS.get(claims["sub"])
        if hmac.compare_digest(sig, good) and user and claims["exp"] > time.time() and claims["iat"] >= user["signed_out"]:
            return claims["sub"]
    except (ValueError, KeyError):
        pass
    return None


def der(data, i):
    """(tag, content, next index) of the DER item at data[i]."""
    tag, n, i = data[i], data[i + 1], i + 2
    if n & 0x80:
        k = n & 0x7F
        n, i = int.from_bytes(data[i:i + k], "big"), i + k
    return tag, data[i:i + n], i + n


def rsa_verify(spki_b64, message, sig_b64u):
    """RSASSA-PKCS1-v1_5 with SHA-256 against a base64 SubjectPublicKeyInfo."""
    try:
        _, spki, _ = der(base64.b64decode(spki_b64), 0)
        _, _, i = der(spki, 0)                      # the algorithm
        _, bits, _ = der(spki, i)
        _, key, _ = der(bits[1:], 0)
        _, n, i = der(key, 0)
        _, e, _ = der(key, i)
        n, e = int.from_bytes(n, "big"), int.from_bytes(e, "big")
        k = (n.bit_length() + 7) // 8
        digest = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(message.encode()).digest()
        expected = b"\x00\x01" + b"\xff" * (k - 3 - len(digest)) + b"\x00" + digest
        return pow(int.from_bytes(unb64u(sig_b64u), "big"), e, n).to_bytes(k, "big") == expected
    except Exception:
        return False


# ---------- Cognito (POST / with X-Amz-Target) ----------

def cognito_error(kind, message):
    raise Reply(400, {"__type": kind, "message": message})


def initiate_auth(req, body):
    if body.get("AuthFlow") != "REFRESH_TOKEN_AUTH":
        cognito_error("InvalidParameterException", "Only REFRESH_TOKEN_AUTH is served here")
    uid = REFRESH.get((body.get("AuthParameters") or {}).get("REFRESH_TOKEN", ""))
    if uid is None:
        cognito_error("NotAuthorizedException", "Invalid Refresh Token")
    return {"AuthenticationResult": {"IdToken": id_token(uid), "AccessToken": secrets.token_urlsafe(32),
                                     "ExpiresIn": 3600, "TokenType": "Bearer"}}


def revoke_token(req, body):
    with LOCK:
        REFRESH.pop(body.get("Token", ""), None)
    return {}


def admin_user_global_sign_out(req, body):
    """Ends every session of a user (Username: the email), as an administrator can."""
    uid = user_for(body.get("Username", ""))
    with LOCK:
        for t in [t for t, u in REFRESH.items() if u == uid]:
            del REFRESH[t]
        USERS[uid]["signed_out"] = int(time.time()) + 1
    return {}


COGNITO = {"InitiateAuth": initiate_auth, "RevokeToken": revoke_token,
           "AdminUserGlobalSignOut": admin_user_global_sign_out}


def cognito(req, body):
    action = req.headers.get("X-Amz-Target", "").rpartition(".")[2]
    if action not in COGNITO:
        cognito_error("UnknownOperationException", action)
    return COGNITO[action](req, body)


# ---------- Hosted sign-in page and token endpoint ----------

def authorize(req, body):
    """The sign-in page: signs in the hinted user (or user@example.com) and sends the browser back."""
    q = req.query
    redirect = q.get("redirect_uri", "")
    if not redirect.startswith("signpdf://") or q.get("code_challenge_method") != "S256":
        raise Reply(400, {"error": "invalid_request"})
    uid = user_for(q.get("login_hint") or "user@example.com")
    code = secrets.token_urlsafe(24)
    with LOCK:
        CODES[code] = (uid, q.get("code_challenge", ""), redirect)
    back = redirect + "?" + urllib.parse.urlencode({"code": code, "state": q.get("state", "")})
    raise Reply(302, {}, {"Location": back})


def token(req, body):
    with LOCK:
        uid, challenge, redirect = CODES.pop(body.get("code", ""), (None, "", ""))
    verifier = body.get("code_verifier", "")
    if (uid is None or body.get("grant_type") != "authorization_code" or body.get("redirect_uri") != redirect
            or b64u(hashlib.sha256(verifier.encode()).digest()) != challenge):
        raise Reply(400, {"error": "invalid_grant"})
    refresh = secrets.token_urlsafe(32)
    with LOCK:
        REFRESH[refresh] = uid
    return {"id_token": id_token(uid), "access_token": secrets.token_urlsafe(32), "refresh_token": refresh,
            "expires_in": 3600, "token_type": "Bearer"}


# ---------- Account API (/v1, Bearer ID token) ----------

def signed_in(req):
    uid = caller(req.headers.get("Authorization", "").removeprefix("Bearer "))
    if uid is None:
        raise Reply(401, {"error": "unauthenticated"})
    return uid


def check_clock(body):
    if abs(now_ms() - int(body.get("time", 0))) > 5 * 60 * 1000:
        raise Reply(400, {"error": "clock_skew", "serverTime": now_ms()})


def register_device(req, body):
    uid = signed_in(req)
    check_clock(body)
    device, key = body.get("device", ""), body.get("publicKey", "")
    if not rsa_verify(key, f"signpdf-device|{uid}|{device}|{body.get('time')}", body.get("proof", "")):
        raise Reply(400, {"error": "bad_proof"})
    with LOCK:
        DEVICES.setdefault(uid, {})[device] = {"name": body.get("name", ""), "publicKey": key}
    return {"device": device}


def change_device(req, body):
    uid = signed_in(req)
    if body.get("action") == "remove":
        with LOCK:
            DEVICES.get(uid, {}).pop(body.get("device", ""), None)
    return {}


def account(req, body):
    uid = signed_in(req)
    u = USERS[uid]
    return {"uid": uid, "email": u["email"], "name": u["name"], "photo": None,
            "devices": [{"device": d, "name": v["name"]} for d, v in DEVICES.get(uid, {}).items()]}


def license(req, body):
    """Always refused: no account here has a plan, and this server has no key to sign a licence."""
    uid = signed_in(req)
    check_clock(body)
    device = DEVICES.get(uid, {}).get(body.get("device", ""))
    proof = f"signpdf-licence|{uid}|{body.get('device')}|{body.get('nonce')}|{body.get('time')}"
    if device is None or not rsa_verify(device["publicKey"], proof, body.get("proof", "")):
        raise Reply(403, {"error": "device_unknown"})
    raise Reply(402, {"error": "no_plan"})


# ---------- Update feed ----------

def latest(req, body):
    """The newest release; unsigned, because only the vendor's key can sign one, so no program takes it."""
    setup = b"stand-in installer"
    host = req.headers.get("Host", "127.0.0.1")
    return {"version": "9.9.9", "url": f"https://{host}/SignPDF-Setup-9.9.9.exe",
            "sha256": hashlib.sha256(setup).hexdigest(), "size": len(setup), "notes": [], "minVersion": "",
            "date": time.strftime("%Y-%m-%d"), "sig": ""}


# ---------- Live channel (web socket) ----------

def push(uid, message):
    """Sends one JSON message to every live channel of the account, e.g. push(uid, {"cloud": "files"})."""
    data = json.dumps(message).encode()
    frame = bytes([0x81, len(data)]) if len(data) < 126 else bytes([0x81, 126]) + len(data).to_bytes(2, "big")
    for s in list(LIVE.get(uid, [])):
        try:
            s.sendall(frame + data)
        except OSError:
            pass


def live(req, body):
    uid = caller(req.query.get("token", ""))
    if uid is None or req.headers.get("Upgrade", "").lower() != "websocket":
        raise Reply(401, {"error": "unauthenticated"})
    accept = base64.b64encode(hashlib.sha1((req.headers["Sec-WebSocket-Key"] +
                                            "258EAFA5-E914-47DA-95CA-C5AB0DC85B11").encode()).digest()).decode()
    req.protocol_version = "HTTP/1.1"
    req.send_response(101)
    for k, v in {"Upgrade": "websocket", "Connection": "Upgrade", "Sec-WebSocket-Accept": accept}.items():
        req.send_header(k, v)
    req.end_headers()
    req.wfile.flush()
    sock = req.connection
    with LOCK:
        LIVE.setdefault(uid, []).append(sock)
    try:
        # Reads the client's frames until it closes; nothing it sends needs an answer but close.
        while True:
            head = req.rfile.read(2)
            if len(head) < 2 or head[0] & 0x0F == 0x8:
                break
            n = head[1] & 0x7F
            n = int.from_bytes(req.rfile.read({126: 2, 127: 8}[n]), "big") if n >= 126 else n
            req.rfile.read(n + (4 if head[1] & 0x80 else 0))
    finally:
        with LOCK:
            LIVE[uid].remove(sock)
    req.close_connection = True
    return None


ROUTES = {
    ("POST", "/"): cognito,
    ("GET", "/oauth2/authorize"): authorize,
    ("GET", "/signup"): authorize,
    ("POST", "/oauth2/token"): token,
    ("POST", "/v1/devices/register"): register_device,
    ("POST", "/v1/devices/change"): change_device,
    ("GET", "/v1/account"): account,
    ("POST", "/v1/license"): license,
    ("GET", "/latest.json"): latest,
    ("GET", "/live"): live,
}


# ---------- OCR language data (the tessdata of Debian's tesseract-ocr-* packages) ----------
# Debian ships one model per language, so it is served as both the fast and the best one.
TESSDATA = {os.path.basename(f)[:-12]: f for f in sorted(glob.glob("/usr/share/tesseract-ocr/*/tessdata/*.traineddata"))
            if not f.endswith("/osd.traineddata")}


def ocr_index(req, body):
    return [{"code": c, "fastSize": os.path.getsize(f), "bestSize": os.path.getsize(f)} for c, f in TESSDATA.items()]


def ocr_file(path):
    def send(req, body):
        with open(path, "rb") as f:
            data = f.read()
        req.send_response(200)
        req.send_header("Content-Type", "application/octet-stream")
        req.send_header("Content-Length", str(len(data)))
        req.end_headers()
        req.wfile.write(data)
    return send


ROUTES[("GET", "/tessdata/index.json")] = ocr_index
ROUTES.update({("GET", f"/tessdata/{mode}/{code}.traineddata"): ocr_file(f)
               for code, f in TESSDATA.items() for mode in ("fast", "best")})


# ---------- Cloud documents (kept in a folder) and the assistant ----------
# Each account's files live in CLOUD_DIR/<uid>/: <id>.pdf, <id>.project.json ({format, data}) and
# <id>.comments.json; the index of them is in memory. The PDF and project bytes go through links of
# their own (/store/<token>), as a storage bucket's signed addresses do; the API only hands them out.
CLOUD_DIR = os.environ.get("SIGNPDF_CLOUD_DIR") or tempfile.mkdtemp(prefix="signpdf-cloud-")
CLOUD_LIMIT, MAX_FILE = 5 << 30, 2 << 30
CLOUD = {}      # uid -> {file id -> entry}
LINKS = {}      # token -> (what: "upload" | "pdf" | "project", uid, file id)
ASSISTANT = {}  # (uid, "YYYY-MM") -> {"turns", "inputTokens", "outputTokens"}
PUBLIC = ("id", "name", "size", "sha256", "createdAt", "updatedAt", "projectVersion", "projectId")


def stored(uid, fid, ext):
    os.makedirs(os.path.join(CLOUD_DIR, uid), exist_ok=True)
    return os.path.join(CLOUD_DIR, uid, fid + ext)


def public(entry):
    return {k: entry[k] for k in PUBLIC}


def link(req, what, uid, fid):
    token = secrets.token_urlsafe(24)
    with LOCK:
        LINKS[token] = (what, uid, fid)
    return f"http://{req.headers.get('Host', '127.0.0.1')}/store/{token}"


def cloud_file(req, complete=True):
    """(uid, entry) of the caller's file named in the path; an upload not yet completed isn't there."""
    uid = signed_in(req)
    entry = CLOUD.get(uid, {}).get(req.args[0])
    if entry is None or complete and not entry["complete"]:
        raise Reply(404, {"error": "not_found"})
    return uid, entry


def cloud_list(req, body):
    uid = signed_in(req)
    files = [public(e) for e in CLOUD.get(uid, {}).values() if e["complete"]]
    return {"files": files, "usage": {"used": sum(f["size"] for f in files), "limit": CLOUD_LIMIT},
            "team": None, "shared": []}


def cloud_new(req, body):
    """An upload address for a new file; none when the account already holds these bytes."""
    uid = signed_in(req)
    name, size, sha = body.get("name"), body.get("size"), str(body.get("sha256", ""))
    if not name or not isinstance(size, int) or size < 0 or len(sha) != 64:
        raise Reply(400, {"error": "bad_request"})
    if size > MAX_FILE:
        raise Reply(413, {"error": "file_too_big"})
    with LOCK:
        files = CLOUD.setdefault(uid, {})
        same = next((e for e in files.values() if e["complete"] and e["sha256"] == sha and e["size"] == size), None)
        if same is not None:
            return {"file": public(same)}
        if sum(e["size"] for e in files.values() if e["complete"]) + size > CLOUD_LIMIT:
            raise Reply(403, {"error": "quota"})
        fid, t = uuid.uuid4().hex, now_ms()
        files[fid] = entry = {"id": fid, "name": name, "size": size, "sha256": sha, "createdAt": t, "updatedAt": t,
                              "projectVersion": 0, "projectId": body.get("projectId"), "complete": False,
                              "commentsVersion": 0}
    return {"file": public(entry), "uploadUrl": link(req, "upload", uid, fid)}


def cloud_complete(req, body):
    uid, entry = cloud_file(req, complete=False)
    path = stored(uid, entry["id"], ".pdf")
    if not os.path.exists(path) or hashlib.sha256(open(path, "rb").read()).hexdigest() != entry["sha256"]:
        raise Reply(409, {"error": "upload_incomplete"})
    entry["complete"], entry["updatedAt"] = True, now_ms()
    push(uid, {"cloud": "files"})
    return {"file": public(entry)}


def cloud_project(req, body):
    """Saves the working project over the version the caller started from; a stale base is a conflict."""
    uid, entry = cloud_file(req)
    project = body.get("project")
    if not isinstance(project, dict) or not isinstance(project.get("data"), str):
        raise Reply(400, {"error": "bad_request"})
    with LOCK:
        if body.get("baseVersion") != entry["projectVersion"]:
            raise Reply(409, {"error": "version_conflict", "version": entry["projectVersion"]})
        with open(stored(uid, entry["id"], ".project.json"), "w") as f:
            json.dump(project, f)
        entry["projectVersion"] += 1
        entry["updatedAt"] = now_ms()
    push(uid, {"cloud": "project"})
    return {"version": entry["projectVersion"]}


def cloud_download(req, body):
    uid, entry = cloud_file(req)
    answer = {"file": public(entry), "pdfUrl": link(req, "pdf", uid, entry["id"]), "role": "owner"}
    if entry["projectVersion"] > 0:
        answer["projectUrl"] = link(req, "project", uid, entry["id"])
    return answer


def cloud_comments(req, body):
    uid, entry = cloud_file(req)
    path = stored(uid, entry["id"], ".comments.json")
    if req.command == "GET":
        comments = json.load(open(path)) if os.path.exists(path) else []
        return {"version": entry["commentsVersion"], "comments": comments}
    if not isinstance(body.get("comments"), list):
        raise Reply(400, {"error": "bad_request"})
    with LOCK:
        if body.get("baseVersion") != entry["commentsVersion"]:
            raise Reply(409, {"error": "version_conflict", "version": entry["commentsVersion"]})
        with open(path, "w") as f:
            json.dump(body["comments"], f)
        entry["commentsVersion"] += 1
    push(uid, {"cloud": "comments"})
    return {"version": entry["commentsVersion"]}


def cloud_change(req, body):
    """PATCH renames the file, DELETE removes it with its project and comments."""
    uid, entry = cloud_file(req)
    if req.command == "PATCH":
        if not isinstance(body.get("name"), str) or not body["name"].strip():
            raise Reply(400, {"error": "bad_request"})
        entry["name"], entry["updatedAt"] = body["name"].strip(), now_ms()
    else:
        with LOCK:
            CLOUD[uid].pop(entry["id"], None)
        for ext in (".pdf", ".project.json", ".comments.json"):
            if os.path.exists(stored(uid, entry["id"], ext)):
                os.remove(stored(uid, entry["id"], ext))
    push(uid, {"cloud": "files"})
    return {"file": public(entry)} if req.command == "PATCH" else {}


def store(req, body):
    """The storage links: PUT takes an upload's bytes, GET sends a file's PDF or project."""
    what, uid, fid = LINKS.get(req.args[0], (None, None, None))
    entry = CLOUD.get(uid, {}).get(fid)
    if entry is None or (what == "upload") != (req.command == "PUT"):
        raise Reply(404, {"error": "not_found"})
    if what == "upload":
        if len(req.raw) != entry["size"]:
            raise Reply(400, {"error": "bad_request"})
        with open(stored(uid, fid, ".pdf"), "wb") as f:
            f.write(req.raw)
        return {}
    path = stored(uid, fid, ".pdf" if what == "pdf" else ".project.json")
    with open(path, "rb") as f:
        data = f.read()
    req.send_response(200)
    req.send_header("Content-Type", "application/pdf" if what == "pdf" else "application/json")
    req.send_header("Content-Length", str(len(data)))
    req.end_headers()
    req.wfile.write(data)


def assistant(req, body):
    """A plain stand-in for the AI service: each turn answers with a reply built from the last message."""
    uid = signed_in(req)
    messages = body.get("messages")
    if not isinstance(messages, list) or not messages or not isinstance(messages[-1], dict):
        raise Reply(400, {"error": "bad_request"})
    content = messages[-1].get("content")
    parts = [content] if isinstance(content, str) else [
        b.get("text") or b.get("content") or "" for b in content or [] if isinstance(b, dict)]
    said = " ".join(p for p in parts if isinstance(p, str)).strip()
    text = f"You wrote: \u201c{said}\u201d. This is the stand-in assistant; it only repeats the last message." if said \
        else "This is the stand-in assistant; the last message had no text."
    used = {"input_tokens": len(json.dumps(messages)) // 4, "output_tokens": len(text) // 4}
    with LOCK:
        u = ASSISTANT.setdefault((uid, time.strftime("%Y-%m")), {"turns": 0, "inputTokens": 0, "outputTokens": 0})
        u["turns"] += 1
        u["inputTokens"] += used["input_tokens"]
        u["outputTokens"] += used["output_tokens"]
    return {"id": "msg_" + uuid.uuid4().hex, "role": "assistant", "model": body.get("model", ""),
            "content": [{"type": "text", "text": text}], "stop_reason": "end_turn", "usage": used}


def assistant_usage(req, body):
    uid = signed_in(req)
    month = time.strftime("%Y-%m")
    return {"month": month, **ASSISTANT.get((uid, month), {"turns": 0, "inputTokens": 0, "outputTokens": 0})}


ROUTES[("GET", "/v1/cloud")] = cloud_list
ROUTES[("POST", "/v1/cloud/files")] = cloud_new
ROUTES[("POST", "/v1/assistant")] = assistant
ROUTES[("GET", "/v1/assistant/usage")] = assistant_usage
# Paths with a part in them: the groups of the pattern go to req.args.
PATTERNS = [(m, re.compile(p), h) for m, p, h in [
    ("POST", r"/v1/cloud/files/([\w-]+)/complete", cloud_complete),
    ("PUT", r"/v1/cloud/files/([\w-]+)/project", cloud_project),
    ("GET", r"/v1/cloud/files/([\w-]+)/download", cloud_download),
    ("GET", r"/v1/cloud/files/([\w-]+)/comments", cloud_comments),
    ("PUT", r"/v1/cloud/files/([\w-]+)/comments", cloud_comments),
    ("PATCH", r"/v1/cloud/files/([\w-]+)", cloud_change),
    ("DELETE", r"/v1/cloud/files/([\w-]+)", cloud_change),
    ("GET", r"/store/([\w-]+)", store),
    ("PUT", r"/store/([\w-]+)", store)]]


def pattern_route(req, method, path):
    for m, p, h in PATTERNS:
        if m == method and (found := p.fullmatch(path)):
            req.args = found.groups()
            return h
    return None


class Handler(BaseHTTPRequestHandler):
    def handle_one(self, method):
        url = urllib.parse.urlsplit(self.path)
        self.query = dict(urllib.parse.parse_qsl(url.query))
        raw = self.raw = self.read_body()
        kind = self.headers.get("Content-Type", "")
        try:
            handler = ROUTES.get((method, url.path)) or pattern_route(self, method, url.path)
            if handler is None:
                raise Reply(404, {"error": "not_found"})
            body = (dict(urllib.parse.parse_qsl(raw.decode())) if kind.startswith("application/x-www-form-urlencoded")
                    else json.loads(raw) if raw and "json" in kind else {})
            result = handler(self, body)
            if result is None:
                return
            reply = Reply(200, result)
        except Reply as r:
            reply = r
        except (ValueError, TypeError) as e:
            reply = Reply(400, {"error": "bad_request", "message": str(e)})
        data = json.dumps(reply.body).encode()
        if reply.status >= 400:
            self.log_message("%s %s -> %s", method, url.path, data.decode())
        self.send_response(reply.status)
        self.send_header("Content-Type", "application/x-amz-json-1.1" if url.path == "/" else "application/json")
        self.send_header("Content-Length", str(len(data)))
        for k, v in reply.headers.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def send_response(self, code, message=None):
        super().send_response(code, message)
        # The server closes each connection after its reply (HTTP/1.0); saying so keeps a client from sending its next
        # request on it. The live channel's upgrade keeps its connection open.
        if code != 101:
            self.send_header("Connection", "close")

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        raw = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            raw += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return raw

    def do_GET(self):
        self.handle_one("GET")

    def do_POST(self):
        self.handle_one("POST")

    def do_PUT(self):
        self.handle_one("PUT")

    def do_DELETE(self):
        self.handle_one("DELETE")

    def do_PATCH(self):
        self.handle_one("PATCH")

    def log_message(self, fmt, *args):
        if os.environ.get("SIGNPDF_SERVER_LOG"):
            super().log_message(fmt, *args)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else urllib.parse.urlsplit(
        os.environ.get("SIGNPDF_SERVER", "http://127.0.0.1:8765")).port or 8765
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    # The first line is the address to put in SIGNPDF_SERVER (port 0 takes a free port).
    print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
