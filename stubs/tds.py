"""Stand-in for SQL Server: speaks enough TDS for System.Data.SqlClient (prelogin, login, SQL batch,
RPC sp_executesql with string parameters) and hands each statement to SQLite, after stripping the
[DisputeResolve].[dbo]. prefix.

Usage: python3 tds.py PORT SQLITE_FILE SCHEMA_SQL   (the schema is run when the file is new)
"""
import os, socketserver, sqlite3, struct, sys, threading

PORT, DB_FILE, SCHEMA = int(sys.argv[1]), sys.argv[2], sys.argv[3]
PREFIX = "[DisputeResolve].[dbo]."
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
lock = threading.Lock()
new = not os.path.exists(DB_FILE)
db = sqlite3.connect(DB_FILE, check_same_thread=False, isolation_level=None)
if new:
    db.executescript(open(SCHEMA).read().replace(PREFIX, ""))


def b_varchar(text):
    data = text.encode("utf-16le")
    return bytes([len(data) // 2]) + data


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind=0xFD, status=0, command=0, count=0):
    return struct.pack("<BHHQ", kind, status, command, count)


def prelogin():
    options = [(0, bytes([15, 0, 7, 0xD0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
    head, data = b"", b""
    for option, value in options:
        head += struct.pack(">BHH", option, len(options) * 5 + 1 + len(data), len(value))
        data += value
    return head + b"\xff" + data


def login():
    ack = token(0xAD, b"\x01" + bytes([0x74, 0, 0, 4]) + b_varchar("SQL Server stand-in") + bytes([15, 0, 7, 0xD0]))
    return ack + token(0xE3, bytes([7, 5]) + COLLATION + b"\x00") + done()


def nvarchar(data, p):
    """Reads an NVARCHAR value's TYPE_INFO and data at p; returns (text, next p)."""
    maxlen = struct.unpack_from("<H", data, p)[0]
    p += 7
    if maxlen != 0xFFFF:
        length = struct.unpack_from("<H", data, p)[0]
        if length == 0xFFFF:
            return None, p + 2
        return data[p + 2:p + 2 + length].decode("utf-16le"), p + 2 + length
    total = struct.unpack_from("<Q", data, p)[0]
    p += 8
    if total == 0xFFFFFFFFFFFFFFFF:
        return None, p
    value = b""
    while True:
        length = struct.unpack_from("<I", data, p)[0]
        p += 4
        if length == 0:
            return value.decode("utf-16le"), p
        value += data[p:p + length]
        p += length


def rpc(data):
    """Reads an sp_executesql call: returns (statement, parameters by name without @)."""
    p = struct.unpack_from("<I", data)[0]
    if data[p:p + 2] != b"\xff\xff":
        raise ValueError("only sp_executesql is supported")
    p += 6
    values = []
    while p < len(data):
        name = data[p + 1:p + 1 + 2 * data[p]].decode("utf-16le")
        p += 2 + 2 * data[p]
        if data[p] != 0xE7:
            raise ValueError("parameter %s: only NVARCHAR values are supported" % name)
        value, p = nvarchar(data, p + 1)
        values.append((name.lstrip("@"), value))
    return values[0][1], dict(values[2:])


def failure(error):
    """An ERROR token and a DONE that ends the request: SqlClient throws, the connection stays usable."""
    message = str(error).encode("utf-16le")
    body = struct.pack("<iBBH", 50000, 1, 16, len(message) // 2) + message + b_varchar("stand-in") + b"\x00" + struct.pack("<i", 1)
    return token(0xAA, body) + done(status=0x02)


def execute(sql, parameters, in_proc):
    """Runs one statement in SQLite; returns the TDS tokens of its results or its error."""
    try:
        with lock:
            cursor = db.execute(sql.replace(PREFIX, ""), parameters)
            rows = cursor.fetchall()
    except Exception as error:
        return failure(error)
    out, command, count = b"", 0, cursor.rowcount
    if cursor.description:
        out += b"\x81" + struct.pack("<H", len(cursor.description))
        for column in cursor.description:
            out += struct.pack("<IHBH", 0, 1, 0xE7, 8000) + COLLATION + b_varchar(column[0])
        for row in rows:
            out += b"\xd1"
            for value in row:
                text = None if value is None else str(value).encode("utf-16le")
                out += b"\xff\xff" if text is None else struct.pack("<H", len(text)) + text
        command, count = 0xC1, len(rows)
    if in_proc:
        return out + done(0xFF, 0x11, command, count) + b"\x79" + struct.pack("<i", 0) + done(0xFE)
    return out + done(0xFD, 0x10, command, count)


class Handler(socketserver.BaseRequestHandler):
    def receive(self, size):
        data = b""
        while len(data) < size:
            part = self.request.recv(size - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def send(self, payload):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b""]
        for i, chunk in enumerate(chunks):
            self.request.sendall(struct.pack(">BBHHBB", 0x04, int(i == len(chunks) - 1), len(chunk) + 8, 0, i + 1, 0) + chunk)

    def handle(self):
        try:
            while True:
                kind, data = None, b""
                while True:
                    header = self.receive(8)
                    kind = header[0]
                    data += self.receive(struct.unpack(">H", header[2:4])[0] - 8)
                    if header[1] & 0x01:
                        break
                if kind == 0x12:
                    self.send(prelogin())
                elif kind == 0x10:
                    self.send(login())
                elif kind == 0x01:
                    self.send(execute(data[struct.unpack_from("<I", data)[0]:].decode("utf-16le"), {}, False))
                elif kind == 0x03:
                    try:
                        self.send(execute(*rpc(data), True))
                    except ValueError as error:
                        self.send(failure(error))
                elif kind == 0x06:
                    self.send(done(status=0x20))
        except (EOFError, ConnectionError):
            pass


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Handler).serve_forever()
