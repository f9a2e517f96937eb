#!/usr/bin/env python3
"""Stand-in for the OCI Streaming service, in memory, one partition a stream: group cursors, gets and
publishing. Usage: python3 stubs/stream_server.py PORT (on 127.0.0.1)"""
import json, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

streams = {}  # stream id -> messages
groups = {}  # (stream id, group name) -> committed offset
cursors = {}  # cursor -> (group, offset, commit on get)
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("opc-request-id", uuid.uuid4().hex)
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        stream, action = urlparse(self.path).path.split("/")[3:5]
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        with lock:
            messages = streams.setdefault(stream, [])
            if action == "groupCursors":
                group = (stream, body["groupName"])
                value = uuid.uuid4().hex
                cursors[value] = (group, groups.get(group, 0), body.get("commitOnGet"))
                return self.reply(200, {"value": value})
            for message in body["messages"]:
                messages.append({"partition": "0", "offset": len(messages), "key": message.get("key"), "value": message["value"]})
        self.reply(200, {"failures": 0})

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        with lock:
            cursor = cursors.get(query.get("cursor", [""])[0])
            if cursor is None:
                return self.reply(400, {"message": "unknown cursor"})
            group, offset, commit_on_get = cursor
            batch = streams.get(url.path.split("/")[3], [])[offset:offset + int(query.get("limit", [10000])[0])]
            if commit_on_get:
                groups[group] = offset + len(batch)
        self.reply(200, batch)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("Listening on", server.server_address, flush=True)
    server.serve_forever()
