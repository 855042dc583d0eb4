#!/usr/bin/env python3
"""Stand-in for the VPN gateway (SAML service provider) and its identity provider, on 127.0.0.1.

    stubs/gateway.py PORT [--https]

--https serves over HTTPS with a self-signed certificate made for the run (openssl). Pages:
  GET  /remote/saml/start  302 to the identity provider with SAMLRequest (deflated, base64) and RelayState
  GET  /idp/sso            the identity provider: a page whose body's onload posts SAMLResponse and RelayState
                           to the request's AssertionConsumerServiceURL; it signs in USER without asking
  POST /remote/saml/login  the gateway's signed-in page
  GET  /idp/login          a sign-in page that waits for a user name and password (nothing checks them)
It prints a line for each AuthnRequest it makes.
"""
import base64, html, http.server, re, ssl, subprocess, sys, tempfile, urllib.parse, uuid, zlib

USER = "alice@example.test"
PAGE = "<html><head><title>%s</title></head><body%s>%s</body></html>"


class Gateway(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body="", location=None):
        self.send_response(status)
        if location:
            self.send_header("Location", location)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body.encode())))
        self.end_headers()
        self.wfile.write(body.encode())

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        if url.path == "/remote/saml/start":
            request_id = "_" + uuid.uuid4().hex
            request = ('<samlp:AuthnRequest xmlns:samlp="urn:oasis:names:tc:SAML:2.0:protocol" ID="%s" Version="2.0" '
                       'AssertionConsumerServiceURL="%s/remote/saml/login"/>' % (request_id, BASE))
            print("AuthnRequest ID=" + request_id, flush=True)
            deflated = zlib.compress(request.encode())[2:-4]
            self.answer(302, location=BASE + "/idp/sso?" + urllib.parse.urlencode(
                {"SAMLRequest": base64.b64encode(deflated), "RelayState": "state-" + uuid.uuid4().hex}))
        elif url.path == "/idp/sso":
            request = zlib.decompress(base64.b64decode(query["SAMLRequest"]), -15).decode()
            request_id = re.search(r'\bID="([^"]*)"', request).group(1)
            consumer = re.search(r'AssertionConsumerServiceURL="([^"]*)"', request).group(1)
            response = ('<samlp:Response xmlns:samlp="urn:oasis:names:tc:SAML:2.0:protocol" '
                        'xmlns:saml="urn:oasis:names:tc:SAML:2.0:assertion" ID="_%s" InResponseTo="%s" Version="2.0">'
                        '<samlp:Status><samlp:StatusCode Value="urn:oasis:names:tc:SAML:2.0:status:Success"/></samlp:Status>'
                        '<saml:Assertion><saml:Subject><saml:NameID>%s</saml:NameID></saml:Subject></saml:Assertion>'
                        '</samlp:Response>' % (uuid.uuid4().hex, request_id, USER))
            fields = "".join('<input type="hidden" name="%s" value="%s">' % (name, html.escape(value)) for name, value in
                             (("SAMLResponse", base64.b64encode(response.encode()).decode()),
                              ("RelayState", query.get("RelayState", ""))))
            self.answer(200, PAGE % ("Signing in", ' onload="document.forms[0].submit()"',
                                     '<form method="post" action="%s">%s</form>' % (html.escape(consumer), fields)))
        elif url.path == "/idp/login":
            self.answer(200, PAGE % ("Sign in", "", "<h1>Sign in to the VPN</h1>\n<form method=\"post\">"
                                     "<p>User name <input name=\"username\"></p>\n"
                                     "<p>Password <input type=\"password\" name=\"password\"></p>\n"
                                     "<button>Sign in</button></form>"))
        else:
            self.answer(404, PAGE % ("Not found", "", "Not found"))

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path == "/remote/saml/login":
            self.answer(200, PAGE % ("Signed in", "", "You are signed in to the VPN."))
        else:
            self.answer(404, PAGE % ("Not found", "", "Not found"))


if __name__ == "__main__":
    port, https = int(sys.argv[1]), "--https" in sys.argv
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Gateway)
    BASE = "%s://127.0.0.1:%d" % ("https" if https else "http", port)
    if https:
        folder = tempfile.mkdtemp()
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-subj", "/CN=127.0.0.1",
                        "-keyout", folder + "/key.pem", "-out", folder + "/cert.pem"], check=True, capture_output=True)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(folder + "/cert.pem", folder + "/key.pem")
        server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Listening on " + BASE, flush=True)
    server.serve_forever()
