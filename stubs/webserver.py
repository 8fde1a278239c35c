# Stand-in for the web application's server that the page names in ResponseURL; not the product.
# Usage: python3 stubs/webserver.py PORT 'REPLY-JSON'
# Listens on 127.0.0.1:PORT, prints each body posted to it on a line of its own and answers
# each post with status 200 and REPLY-JSON.
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

reply = sys.argv[2].encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        print(body.decode("utf-8"), flush=True)
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, format, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
