#!/usr/bin/env python3
# Stand-in for the account service's ping endpoint, which NetworkState asks at
# https://account.service.example/ping: HTTPS on 127.0.0.1 port 443, "pong" for GET /ping and
# 404 for any other path. setup.sh points the name at this machine and makes its certificate.
import http.server
import ssl

CERTIFICATE_FOLDER = "/etc/ssl/account-service-stub"


class PingHandler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        found = self.path == "/ping"
        body = b"pong" if found else b"not found"
        self.send_response(200 if found else 404)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = http.server.HTTPServer(("127.0.0.1", 443), PingHandler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(f"{CERTIFICATE_FOLDER}/cert.pem", f"{CERTIFICATE_FOLDER}/key.pem")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
