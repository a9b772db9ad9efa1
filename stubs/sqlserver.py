#!/usr/bin/env python3
"""Stand-in for SQL Server: a small TDS 7.x server that hands each statement to SQLite in one database file.

It answers PRELOGIN (encryption not supported), LOGIN7 (only the user and password it was started with), SQL batches
and RPC sp_executesql with nvarchar and varbinary parameters; results go back as int, nvarchar(max) and varbinary(max)
columns, the row count of other statements in DONE, and a failing statement as an ERROR token.
Usage: sqlserver.py --db FILE --schema FILE --user NAME --password SECRET [--port 1433]
"""
import argparse
import os
import socketserver
import sqlite3
import struct

PRELOGIN, LOGIN7, SQL_BATCH, RPC, REPLY = 0x12, 0x10, 0x01, 0x03, 0x04
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
PLP_NULL = 0xFFFFFFFFFFFFFFFF


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def done(token, status, rows=0, curcmd=0):
    return struct.pack("<BHHQ", token, status, curcmd, rows)


def error(number, state, klass, message):
    body = struct.pack("<iBB", number, state, klass) + us_varchar(message) + b_varchar("sqlserver.py") + b_varchar("")
    body += struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack("<BH", 0xE3, len(body)) + body


def column_type(values):
    """Picks one TDS type for a result column from its SQLite values."""
    kinds = {type(v) for v in values if v is not None}
    if kinds == {int} and all(-2**31 <= v < 2**31 for v in values if v is not None):
        return "int"
    if kinds == {int}:
        return "bigint"
    if kinds <= {int, float} and kinds:
        return "float"
    if kinds == {bytes}:
        return "varbinary"
    return "nvarchar"


TYPE_INFO = {"int": b"\x26\x04", "bigint": b"\x26\x08", "float": b"\x6d\x08",
             "nvarchar": b"\xe7\xff\xff" + COLLATION, "varbinary": b"\xa5\xff\xff"}


def column_value(kind, value):
    if kind in ("int", "bigint", "float"):
        if value is None:
            return b"\x00"
        size = 4 if kind == "int" else 8
        return bytes([size]) + struct.pack({"int": "<i", "bigint": "<q", "float": "<d"}[kind], value)
    if value is None:
        return struct.pack("<Q", PLP_NULL)
    data = value if kind == "varbinary" else str(value).encode("utf-16-le")
    return struct.pack("<QI", len(data), len(data)) + data + struct.pack("<I", 0) if data else struct.pack("<QI", 0, 0)


def result_set(cursor):
    rows = cursor.fetchall()
    names = [d[0] for d in cursor.description]
    kinds = [column_type([r[i] for r in rows]) for i in range(len(names))]
    out = struct.pack("<BH", 0x81, len(names))
    for name, kind in zip(names, kinds):
        out += struct.pack("<IH", 0, 0x0001) + TYPE_INFO[kind] + b_varchar(name)
    for row in rows:
        out += b"\xd1" + b"".join(column_value(k, v) for k, v in zip(kinds, row))
    return out, len(rows)


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        if self.unpack("<Q") == PLP_NULL:
            return None
        parts = []
        while True:
            size = self.unpack("<I")
            if size == 0:
                return b"".join(parts)
            parts.append(self.take(size))


def rpc_parameters(data):
    """Reads an RPC request's parameters as (name, value) pairs; strings come back as str, binaries as bytes."""
    r = Reader(data, struct.unpack_from("<I", data)[0])
    if r.unpack("<H") != 0xFFFF or r.unpack("<H") != 10:  # procedure id 10: sp_executesql
        raise ValueError("only sp_executesql is served")
    r.unpack("<H")
    params = []
    while r.pos < len(data):
        name = r.take(r.unpack("<B") * 2).decode("utf-16-le")
        r.unpack("<B")
        kind = r.unpack("<B")
        if kind not in (0xE7, 0xEF, 0xA5, 0xAD):
            raise ValueError("parameter type 0x%02x is not served" % kind)
        maxlen = r.unpack("<H")
        if kind in (0xE7, 0xEF):
            r.take(5)
        if maxlen == 0xFFFF:
            value = r.plp()
        else:
            size = r.unpack("<H")
            value = None if size == 0xFFFF else r.take(size)
        if value is not None and kind in (0xE7, 0xEF):
            value = value.decode("utf-16-le")
        params.append((name, value))
    return params


class TdsHandler(socketserver.BaseRequestHandler):
    def receive(self):
        """Reads one whole message: its type and its data, over as many packets as it takes."""
        kind, data = None, b""
        while True:
            header = self.read(8)
            if not header:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.read(length - 8)
            if status & 0x01:
                return kind, data

    def read(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return b""
            buf += chunk
        return buf

    def send(self, data):
        size = 4096 - 8
        chunks = [data[i:i + size] for i in range(0, len(data), size)] or [b""]
        for i, chunk in enumerate(chunks):
            last = 0x01 if i == len(chunks) - 1 else 0x00
            self.request.sendall(struct.pack(">BBHHBB", REPLY, last, len(chunk) + 8, 0, i + 1 & 0xFF, 0) + chunk)

    def handle(self):
        self.db = sqlite3.connect(self.server.db_path, isolation_level=None)
        try:
            while True:
                kind, data = self.receive()
                if kind is None:
                    return
                if kind == PRELOGIN:
                    self.send(self.prelogin())
                elif kind == LOGIN7:
                    if not self.login(data):
                        return
                elif kind == SQL_BATCH:
                    text = data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le")
                    self.send(self.execute(text, {}, 0xFD))
                elif kind == RPC:
                    self.rpc(data)
                else:
                    self.send(error(40000, 1, 16, "TDS message 0x%02x is not served" % kind) + done(0xFD, 0x02))
        finally:
            self.db.close()

    def prelogin(self):
        options = [(0, struct.pack(">BBHH", 11, 0, 0, 0)), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
        offset, head, body = 5 * len(options) + 1, b"", b""
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        return head + b"\xff" + body

    def login(self, data):
        def field(pos):
            offset, chars = struct.unpack_from("<HH", data, pos)
            return data[offset:offset + chars * 2]
        user = field(40).decode("utf-16-le")
        password = bytes(((b ^ 0xA5) >> 4 | (b ^ 0xA5) << 4) & 0xFF for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or "master"
        if (user, password) != (self.server.user, self.server.password):
            self.send(error(18456, 1, 14, "Login failed for user '%s'." % user) + done(0xFD, 0x02))
            return False
        tds_version = struct.unpack_from("<I", data, 4)[0]
        ack = b"\x01" + struct.pack(">I", tds_version) + b_varchar("Microsoft SQL Server") + bytes([11, 0, 0, 0])
        self.send(envchange(1, b_varchar(database), b_varchar("master"))
                  + envchange(7, bytes([5]) + COLLATION, b"\x00")
                  + envchange(4, b_varchar("4096"), b_varchar("4096"))
                  + struct.pack("<BH", 0xAD, len(ack)) + ack + done(0xFD, 0))
        return True

    def execute(self, text, params, done_token):
        """Runs one statement; gives its result set or row count, or its error, ending with done_token."""
        try:
            cursor = self.db.execute(text, params)
            if cursor.description:
                rows, count = result_set(cursor)
                return rows + done(done_token, 0x10, count, 0xC1)
            return done(done_token, 0x10, max(cursor.rowcount, 0))
        except (sqlite3.Error, ValueError) as e:
            return error(50000, 1, 16, str(e)) + done(done_token, 0x02)

    def rpc(self, data):
        try:
            params = rpc_parameters(data)
        except (ValueError, struct.error, UnicodeDecodeError) as e:
            self.send(error(50000, 1, 16, str(e)) + done(0xFE, 0x02))
            return
        named = {name.lstrip("@"): value for name, value in params[2:]}
        reply = self.execute(params[0][1], named, 0xFF)
        self.send(reply + b"\x79" + struct.pack("<i", 0) + done(0xFE, 0))


class TdsServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--db", required=True)
    parser.add_argument("--schema", required=True)
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--port", type=int, default=1433)
    args = parser.parse_args()
    if not os.path.exists(args.db):
        with sqlite3.connect(args.db) as db, open(args.schema) as schema:
            db.executescript(schema.read())
    server = TdsServer(("127.0.0.1", args.port), TdsHandler)
    server.db_path, server.user, server.password = args.db, args.user, args.password
    server.serve_forever()


if __name__ == "__main__":
    main()
