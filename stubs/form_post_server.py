#!/usr/bin/env python3
"""Stand-in for the form-post server that HttpPoster posts to; the real one lies outside this
library. Listens on 127.0.0.1 at the port given on the command line. Each POST body is parsed as
XML; one line (the root element's name and the byte count) is printed, and the reply is
<FormPostResponse><Status>Success</Status></FormPostResponse>, or the parse error as Status.
"""
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, HTTPServer
from xml.sax.saxutils import escape


class FormPostHandler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        try:
            status = "Success"
            print("%s %d bytes" % (ET.fromstring(body).tag, len(body)), flush=True)
        except ET.ParseError as error:
            status = "Not well-formed XML: %s" % error
            print("not XML, %d bytes: %s" % (len(body), error), flush=True)
        reply = ("<FormPostResponse><Status>%s</Status></FormPostResponse>" % escape(status)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/xml")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def log_message(self, *args):
        pass  # one line a post, printed above


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), FormPostHandler).serve_forever()
