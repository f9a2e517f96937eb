#!/usr/bin/env python3
"""Stand-in for the OCI Streaming service (REST API 20180418), for local runs and tests.
Python 3 standard library only; messages are kept in memory, one partition per stream.
Usage: python3 stubs/stream_server.py PORT   (listens on 127.0.0.1)
  POST /20180418/streams/{id}/groupCursors  {"groupName", "commitOnGet", ...} -> {"value": cursor}
  GET  /20180418/streams/{id}/messages?cursor=C&limit=N                     -> [message, ...]
  POST /20180418/streams/{id}/messages  {"messages": [{"key": b64 or null, "value": b64}]}"""
import datetime, json, sys, threading, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

streams = {}  # stream id -> messages in offset order
groups = {}  # (stream id, group name) -> committed offset
cursors = {}  # cursor value -> (group key, offset, commit on get)
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("opc-request-id", uuid.uuid4().hex)
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        url = urlparse(self.path)
        parts = url.path.strip("/").split("/")
        if len(parts) == 4 and parts[:2] == ["20180418", "streams"]:
            return parts[2], parts[3], parse_qs(url.query)
        return None, None, {}

    def do_POST(self):
        stream, action, _ = self.route()
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        with lock:
            messages = streams.setdefault(stream, [])
            if action == "groupCursors":
                group = (stream, body["groupName"])
                value = uuid.uuid4().hex
                cursors[value] = (group, groups.get(group, 0), body.get("commitOnGet", False))
                return self.reply(200, {"value": value})
            if action == "messages":
                entries = []
                for message in body["messages"]:
                    entry = {"partition": "0", "offset": len(messages),
                             "timestamp": datetime.datetime.now(datetime.timezone.utc).isoformat()}
                    messages.append(dict(entry, stream=stream, key=message.get("key"), value=message["value"]))
                    entries.append(entry)
                return self.reply(200, {"failures": 0, "entries": entries})
        self.reply(404, {"code": "NotFound", "message": self.path})

    def do_GET(self):
        stream, action, query = self.route()
        if action != "messages":
            return self.reply(404, {"code": "NotFound", "message": self.path})
        with lock:
            cursor = cursors.get(query.get("cursor", [""])[0])
            if cursor is None:
                return self.reply(400, {"code": "InvalidParameter", "message": "unknown cursor"})
            group, offset, commit_on_get = cursor
            batch = streams.get(stream, [])[offset:offset + int(query.get("limit", ["10000"])[0])]
            if commit_on_get:
                groups[group] = offset + len(batch)
        self.reply(200, batch)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
