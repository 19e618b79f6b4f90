#!/usr/bin/env python3
"""Stand-in for the booking platform: a small HTTP server on localhost that takes the OTA messages
and the acknowledgements that CalreZo posts, and answers from what it got.

Usage: platform.py --port PORT --login LOGIN --password PASSWORD --store FOLDER
"""
import argparse
import base64
import os
import re
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

lock = threading.Lock()


def local(tag):
    return tag.rsplit("}", 1)[-1]


def reply(root_name, echo_token, children):
    root = ET.Element(root_name)
    if echo_token is not None:
        root.set("EchoToken", echo_token)
    for child in children:
        root.append(child)
    return ET.tostring(root, encoding="utf-8", xml_declaration=True)


def element(name, text=None, **attributes):
    e = ET.Element(name, attributes)
    e.text = text
    return e


def answer(action, doc):
    """Builds the reply to one posted document."""
    root = local(doc.tag)
    echo = doc.get("EchoToken")
    if action == "Acknowledgment":
        ids = [e.get("ID") for e in doc.iter() if local(e.tag) == "UniqueID" and e.get("Type") == "RESERVATION"]
        if not ids or not ids[0]:
            return reply("AcknowledgmentRS", echo, [element("Error", "no reservation to acknowledge")])
        return reply("AcknowledgmentRS", echo, [element("Reservation", ID=ids[0]), element("Success")])
    if action != root:
        return reply(root[:-2] + "RS" if root.endswith("RQ") else "ErrorRS", echo,
                     [element("Error", "Action %s differs from the root %s" % (action, root))])
    if not root.endswith("RQ"):
        return reply("ErrorRS", echo, [element("Error", "%s is not a request" % root)])
    return reply(root[:-2] + "RS", echo, [element("Success")])


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        expected = "Basic " + base64.b64encode(("%s:%s" % (args.login, args.password)).encode()).decode()
        if self.headers.get("Authorization") != expected:
            return self.send(401, b"unauthorized", {"WWW-Authenticate": 'Basic realm="platform"'})
        try:
            doc = ET.fromstring(body)
        except ET.ParseError as e:
            return self.send(400, ("not well-formed XML: %s" % e).encode())
        action = self.headers.get("Action", "")
        self.keep(action, body)
        self.send(200, answer(action, doc), {"Content-Type": "text/xml; charset=utf-8"})

    def keep(self, action, body):
        folder = os.path.join(args.store, re.sub(r"[^\w.-]", "_", action) or "_")
        with lock:
            os.makedirs(folder, exist_ok=True)
            name = os.path.join(folder, "%04d.xml" % (len(os.listdir(folder)) + 1))
            with open(name, "wb") as f:
                f.write(body)

    def send(self, status, content, headers=None):
        self.send_response(status)
        for key, value in (headers or {}).items():
            self.send_header(key, value)
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=18080)
    parser.add_argument("--login", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--store", required=True)
    args = parser.parse_args()
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
