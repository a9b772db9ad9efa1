#!/usr/bin/env python3
"""Stand-in for the PBX's REST API (SwyxWare's /ippbx/api/v1.0), on the same PBX data file as the SWConfigDataClientLib stand-in.

https on 127.0.0.1 with a self-signed certificate made at start (openssl). POST /ippbx/api/v1.0/login takes
{Username, Password} and answers {AccessToken, UserId, RefreshToken} for a user of the data, 401 otherwise;
GET /ippbx/api/v1.0/tenants/1/license/info answers {ServerType, TenantFeatureLicenses} from the data for a token that
it issued ("Authorization: bearer <token>"), 401 otherwise. The data file is read at each request.
Usage: pbxapi.py --data FILE --certdir DIR [--port 9201]
"""
import argparse
import http.server
import json
import os
import secrets
import ssl
import subprocess

LOGIN = "/ippbx/api/v1.0/login"
LICENSE_INFO = "/ippbx/api/v1.0/tenants/1/license/info"


class ApiHandler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def pbx_data(self):
        with open(self.server.data_path, encoding="utf-8-sig") as f:
            return json.load(f)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path != LOGIN:
            return self.answer(404)
        try:
            login = json.loads(body)
        except ValueError:
            return self.answer(400)
        for user in self.pbx_data()["Users"]:
            if (str(user["Name"]).lower() == str(login.get("Username")).lower()
                    and user.get("IpPbxPasswordDecrypted") == login.get("Password")):
                token = secrets.token_hex(16)
                self.server.tokens.add(token)
                return self.answer(200, {"AccessToken": token, "UserId": user["UserID"], "RefreshToken": secrets.token_hex(16)})
        self.answer(401)

    def do_GET(self):
        if self.path != LICENSE_INFO:
            return self.answer(404)
        scheme, _, token = self.headers.get("Authorization", "").partition(" ")
        if scheme.lower() != "bearer" or token not in self.server.tokens:
            return self.answer(401)
        data = self.pbx_data()
        self.answer(200, {"ServerType": data.get("ServerType", ""), "TenantFeatureLicenses": data.get("TenantFeatureLicenses", [])})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--data", required=True)
    parser.add_argument("--certdir", required=True)
    parser.add_argument("--port", type=int, default=9201)
    args = parser.parse_args()
    cert, key = os.path.join(args.certdir, "pbxapi.crt"), os.path.join(args.certdir, "pbxapi.key")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-subj", "/CN=localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), ApiHandler)
    server.data_path, server.tokens = args.data, set()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
