#!/usr/bin/env python3
"""STAND-IN for WebODM, which can't run here. It serves only what the launcher calls, its data in
$WEBODM_DATA/db.json:
  webodm.py serve PORT      GET / and /dashboard/, POST /api/token-auth/,
                            PATCH /api/admin/app/setting/1/ on 127.0.0.1:PORT
  webodm.py shell -c CODE   runs CODE (as `manage.py shell -c` does) with django.contrib.auth.models.User
                            and app.models.Setting on that data
The docker stand-in (stubs/docker) starts it for the `webapp` container.
"""
import hashlib, hmac, json, os, secrets, sys, types
from html import escape
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DATA = os.path.join(os.environ.get("WEBODM_DATA", "."), "db.json")


def load():
    try:
        with open(DATA) as f:
            return json.load(f)
    except FileNotFoundError:
        return {"users": [], "tokens": {}, "setting": {
            "id": 1, "app_name": "WebODM", "organization_name": "WebODM",
            "organization_website": "https://www.opendronemap.org/webodm/"}}


def save(db):
    os.makedirs(os.path.dirname(DATA), exist_ok=True)
    with open(DATA, "w") as f:
        json.dump(db, f, indent=1)


def hash_password(password, salt=None):
    salt = salt or secrets.token_hex(8)
    return salt + "$" + hashlib.pbkdf2_hmac("sha256", password.encode(), salt.encode(), 100_000).hex()


# ── manage.py shell: the models the launcher's code uses ──

class QuerySet(list):
    def exists(self):
        return bool(self)


class UserManager:
    def filter(self, **fields):
        return QuerySet(u for u in load()["users"] if all(u.get(k) == v for k, v in fields.items()))

    def create_superuser(self, username, email, password):
        db = load()
        if any(u["username"] == username for u in db["users"]):
            raise ValueError("UNIQUE constraint failed: auth_user.username")
        user = {"username": username, "email": email, "password": hash_password(password),
                "is_superuser": True, "is_staff": True}
        db["users"].append(user)
        save(db)
        return user


class User:
    objects = UserManager()


class SettingManager:
    def first(self):
        return Setting(load()["setting"])


class Setting:
    objects = SettingManager()

    def __init__(self, fields):
        self.__dict__.update(fields)

    def save(self):
        db = load()
        db["setting"] = dict(vars(self))
        save(db)


def shell(code):
    for name in ("django", "django.contrib", "django.contrib.auth", "django.contrib.auth.models", "app", "app.models"):
        sys.modules[name] = types.ModuleType(name)
    sys.modules["django.contrib.auth.models"].User = User
    sys.modules["app.models"].Setting = Setting
    exec(code, {"__name__": "__main__"})


# ── the web app ──

def dashboard(setting):
    app, org = escape(setting["app_name"]), escape(setting["organization_name"])
    return f"""<!DOCTYPE html><html><head><meta charset="utf-8"><title>{app} - Dashboard</title>
<link rel="icon" href="/static/app/img/favicon.ico"></head><body>
<nav class="navbar navbar-default"><a class="navbar-brand" href="/"><img src="/static/app/img/logo.png" alt="WebODM"></a>
<a class="navbar-link" href="/"><p class="navbar-text">{app}</p></a></nav>
<div id="page-wrapper"><h3>Dashboard</h3><p>Welcome to {app}. Upload images to start a new project.</p></div>
<footer>Powered by WebODM &middot; <a href="{escape(setting["organization_website"])}">{org}</a></footer>
</body></html>"""


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="application/json"):
        data = (body if isinstance(body, str) else json.dumps(body)).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def json_body(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            return body if isinstance(body, dict) else None
        except ValueError:
            return None

    def do_GET(self):
        if self.path.split("?")[0] in ("/", "/dashboard/"):
            self.answer(200, dashboard(load()["setting"]), "text/html")
        else:
            self.answer(404, "<!DOCTYPE html><html><head><title>Not Found</title></head><body>Not Found</body></html>",
                        "text/html")

    def do_POST(self):
        if self.path != "/api/token-auth/":
            return self.answer(404, {"detail": "Not found."})
        body, db = self.json_body() or {}, load()
        user = next((u for u in db["users"] if u["username"] == body.get("username")), None)
        if user is None or not hmac.compare_digest(
                hash_password(str(body.get("password", "")), user["password"].split("$")[0]), user["password"]):
            return self.answer(400, {"non_field_errors": ["Unable to log in with provided credentials."]})
        token = secrets.token_hex(20)
        db["tokens"][token] = user["username"]
        save(db)
        self.answer(200, {"token": token})

    def do_PATCH(self):
        if self.path != "/api/admin/app/setting/1/":
            return self.answer(404, {"detail": "Not found."})
        db, auth = load(), self.headers.get("Authorization", "")
        if not auth.startswith("JWT ") or auth[4:] not in db["tokens"]:
            return self.answer(401, {"detail": "Authentication credentials were not provided."})
        body = self.json_body()
        if body is None:
            return self.answer(400, {"detail": "JSON parse error."})
        db["setting"].update({k: v for k, v in body.items() if k in db["setting"] and k != "id"})
        save(db)
        self.answer(200, db["setting"])


if __name__ == "__main__":
    if sys.argv[1:2] == ["serve"] and len(sys.argv) == 3:
        ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
    elif sys.argv[1:3] == ["shell", "-c"] and len(sys.argv) == 4:
        shell(sys.argv[3])
    else:
        sys.exit(__doc__)
