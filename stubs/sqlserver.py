#!/usr/bin/env python3
"""Stand-in for SQL Server, for this machine only (no SQL Server can be had here).

Speaks the part of TDS 7.4 that Mono's System.Data.SqlClient uses (PRELOGIN without TLS, LOGIN7,
SQL batches, RPC: sp_executesql and stored procedures by name) and hands the statements on to
SQLite in a file that persists between starts. Only the T-SQL forms that the project's SQL uses
are rewritten: TOP n, string +, N'' literals, isnull, getdate, scope_identity, IDENTITY columns,
decimal/money/float columns (kept as float), GO batches and CREATE PROCEDURE (kept and run by name).
A new file gets the scripts named by --init. It checks the login against --user and --password.

    python3 stubs/sqlserver.py --ini WebConfig.ini --db data.sqlite --user U --password P --init a.sql b.sql
"""
import argparse
import configparser
import datetime
import json
import os
import re
import socketserver
import sqlite3
import struct

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET_SIZE = 4096


class Bit(int):
    """A value read from a column declared bit: sent back as BIT."""


sqlite3.register_converter("bit", lambda b: None if b is None else Bit(int(float(b))))


class SqlError(Exception):
    def __init__(self, message, number=50000, severity=16):
        Exception.__init__(self, message)
        self.number, self.severity = number, severity


class Params(dict):
    """Parameter values by name, without '@' and case-insensitive, as T-SQL names them."""

    def __init__(self, values=()):
        dict.__init__(self, ((k.lstrip("@").lower(), v) for k, v in dict(values).items()))

    def __getitem__(self, key):
        return dict.__getitem__(self, key.lstrip("@").lower())


# ---------------------------------------------------------------- T-SQL to SQLite

LITERAL = re.compile(r"('(?:[^']|'')*')")


def split_statements(sql):
    """Splits a batch on ';' outside string literals; a CREATE PROCEDURE batch stays whole."""
    if re.match(r"\s*create\s+proc", sql, re.I):
        return [sql]
    out, current = [], ""
    for part in LITERAL.split(sql):
        if part.startswith("'"):
            current += part
            continue
        pieces = re.sub(r"--[^\n]*", "", part).split(";")
        current += pieces[0]
        for piece in pieces[1:]:
            out.append(current)
            current = piece
    out.append(current)
    return [s for s in out if s.strip()]


def rewrite(sql):
    parts = LITERAL.split(sql)
    for i in range(0, len(parts), 2):
        code = parts[i]
        if i > 0:
            code = re.sub(r"^(\s*)\+", r"\1||", code)
        if i + 1 < len(parts):
            code = re.sub(r"\+(\s*)$", r"||\1", code)
            code = re.sub(r"\bN$", "", code)
        code = re.sub(r"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?(\s+primary\s+key)?",
                      "INTEGER PRIMARY KEY AUTOINCREMENT", code, flags=re.I)
        code = re.sub(r"\b(decimal|numeric)\s*\(\s*\d+\s*(,\s*\d+\s*)?\)|\bmoney\b|\bfloat\b", "REAL", code, flags=re.I)
        code = re.sub(r"\bisnull\s*\(", "ifnull(", code, flags=re.I)
        code = re.sub(r"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", code, flags=re.I)
        parts[i] = code
    sql = "".join(parts)
    top = re.match(r"(\s*select\s+(?:distinct\s+)?)top\s*\(?\s*(\d+)\s*\)?", sql, re.I)
    if top:
        sql = sql[:top.end(1)] + sql[top.end():] + " LIMIT " + top.group(2)
    return sql


def literal(text):
    text = text.strip()
    if text.upper() == "NULL":
        return None
    if text.startswith("'"):
        return text[1:-1].replace("''", "'")
    return float(text) if "." in text else int(text)


def parse_procedure(sql):
    m = re.match(r"\s*create\s+proc(?:edure)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?(.*?)\bas\b(.*)$", sql, re.I | re.S)
    if not m:
        raise SqlError("Incorrect syntax near 'PROCEDURE'.", 102, 15)
    params = []
    for text in re.split(r",(?![^()]*\))", m.group(2)):
        p = re.match(r"\s*(@\w+)[^=]*(?:=(.*))?$", text, re.S)
        if p:
            params.append([p.group(1), literal(p.group(2)) if p.group(2) else None])
    body = re.sub(r"^\s*begin\b(.*)\bend\s*;?\s*$", r"\1", m.group(3), flags=re.I | re.S)
    body = re.sub(r"\bset\s+nocount\s+(on|off)\s*;?", "", body, flags=re.I)
    return m.group(1), params, body


class Database:
    def __init__(self, path):
        self.path = path

    def connect(self):
        con = sqlite3.connect(self.path, timeout=30, isolation_level=None, check_same_thread=False,
                              detect_types=sqlite3.PARSE_DECLTYPES)
        con.execute("create table if not exists __procedures (name text primary key, params text, body text)")
        con.create_function("getdate", 0, lambda: datetime.datetime.now().strftime("%Y-%m-%d %H:%M:%S"))
        return con

    def run(self, con, sql, params=None):
        """Runs a batch; returns a list of (columns, rows) for result sets and ints for row counts."""
        results = []
        for stmt in split_statements(sql):
            low = stmt.strip().lower()
            if low.startswith("create proc"):
                name, plist, body = parse_procedure(stmt)
                con.execute("insert or replace into __procedures values (?,?,?)", (name.lower(), json.dumps(plist), body))
                continue
            try:
                cur = con.execute(rewrite(stmt), Params(params or {}))
            except (sqlite3.Error, KeyError, ValueError) as e:
                raise SqlError(str(e))
            if cur.description:
                results.append(([d[0] for d in cur.description], cur.fetchall()))
            else:
                results.append(max(cur.rowcount, 0))
        return results

    def call(self, con, name, args):
        row = con.execute("select params, body from __procedures where name=?", (name.lower(),)).fetchone()
        if not row:
            raise SqlError("Could not find stored procedure '%s'." % name, 2812)
        values = Params({p: v for p, v in json.loads(row[0])})
        for key, value in Params(args).items():
            if key not in values:
                raise SqlError("Procedure %s has no parameter named @%s." % (name, key), 8145)
            values[key] = value
        return self.run(con, row[1], values)


# ---------------------------------------------------------------- TDS

def us_varchar(text):
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(text)) + data


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(token, status, count=0):
    return struct.pack("<BHHQ", token, status, 0xC1, count)


def error_token(err):
    body = struct.pack("<iBB", err.number, 1, err.severity) + us_varchar(str(err)) + b_varchar("sqlserver-stub") + b_varchar("") + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body


def column_kind(values):
    present = [v for v in values if v is not None]
    if any(isinstance(v, (str, bytes)) for v in present):
        return "nvarchar"
    if any(isinstance(v, float) for v in present):
        return "float"
    if present and all(isinstance(v, Bit) for v in present):
        return "bit"
    if any(not -2 ** 31 <= v < 2 ** 31 for v in present):
        return "bigint"
    return "int" if present else "nvarchar"


def result_set(columns, rows):
    kinds = [column_kind([r[i] for r in rows]) for i in range(len(columns))]
    longest = [max([len(str(r[i])) for r in rows if r[i] is not None] or [0]) for i in range(len(columns))]
    out = bytearray(struct.pack("<BH", 0x81, len(columns)))
    for name, kind, size in zip(columns, kinds, longest):
        out += struct.pack("<IH", 0, 0x0001)
        out += {"int": b"\x26\x04", "bigint": b"\x26\x08", "float": b"\x6D\x08", "bit": b"\x68\x01"}.get(kind, b"")
        if kind == "nvarchar":
            out += b"\xE7" + struct.pack("<H", 8000 if size <= 4000 else 0xFFFF) + COLLATION
        out += b_varchar(name)
    for row in rows:
        out += b"\xD1"
        for value, kind, size in zip(row, kinds, longest):
            if value is None:
                out += (b"\xFF\xFF" if size <= 4000 else b"\xFF" * 8) if kind == "nvarchar" else b"\x00"
            elif kind == "int":
                out += struct.pack("<Bi", 4, int(value))
            elif kind == "bigint":
                out += struct.pack("<Bq", 8, int(value))
            elif kind == "float":
                out += struct.pack("<Bd", 8, float(value))
            elif kind == "bit":
                out += struct.pack("<BB", 1, 1 if value else 0)
            else:
                data = (value.decode("latin-1") if isinstance(value, bytes) else str(value)).encode("utf-16-le")
                if size <= 4000:
                    out += struct.pack("<H", len(data)) + data
                else:
                    out += struct.pack("<QI", len(data), len(data)) + data + struct.pack("<I", 0)
    return bytes(out)


def read_value(buf, pos):
    """Reads one RPC parameter's TYPE_INFO and value; returns (value, new position)."""
    t = buf[pos]
    pos += 1
    fixed = {0x30: ("<B", 1), 0x32: ("<B", 1), 0x34: ("<h", 2), 0x38: ("<i", 4), 0x7F: ("<q", 8), 0x3B: ("<f", 4), 0x3E: ("<d", 8)}
    if t in fixed:
        fmt, size = fixed[t]
        return struct.unpack_from(fmt, buf, pos)[0], pos + size
    if t in (0x26, 0x68, 0x6D):  # INTN BITN FLTN
        size = buf[pos + 1]
        data = bytes(buf[pos + 2:pos + 2 + size])
        pos += 2 + size
        if size == 0:
            return None, pos
        if t == 0x6D:
            return struct.unpack("<d" if size == 8 else "<f", data)[0], pos
        return int.from_bytes(data, "little", signed=t == 0x26), pos
    if t in (0x6A, 0x6C):  # DECIMALN NUMERICN
        scale = buf[pos + 2]
        size = buf[pos + 3]
        data = bytes(buf[pos + 4:pos + 4 + size])
        pos += 4 + size
        if size == 0:
            return None, pos
        value = int.from_bytes(data[1:], "little") / 10.0 ** scale
        return value if data[0] == 1 else -value, pos
    if t in (0xE7, 0xA7, 0xEF, 0xAF, 0xA5, 0xAD):  # NVARCHAR VARCHAR NCHAR CHAR VARBINARY BINARY
        maxlen = struct.unpack_from("<H", buf, pos)[0]
        pos += 2 + (5 if t in (0xE7, 0xA7, 0xEF, 0xAF) else 0)
        if maxlen == 0xFFFF:  # PLP
            total = struct.unpack_from("<Q", buf, pos)[0]
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            data = b""
            while True:
                chunk = struct.unpack_from("<I", buf, pos)[0]
                pos += 4
                if chunk == 0:
                    break
                data += bytes(buf[pos:pos + chunk])
                pos += chunk
        else:
            size = struct.unpack_from("<H", buf, pos)[0]
            pos += 2
            if size == 0xFFFF:
                return None, pos
            data = bytes(buf[pos:pos + size])
            pos += size
        if t in (0xE7, 0xEF):
            return data.decode("utf-16-le"), pos
        return (data.decode("cp1252") if t in (0xA7, 0xAF) else data), pos
    raise SqlError("The stand-in does not take parameters of TDS type 0x%02X." % t)


class Handler(socketserver.BaseRequestHandler):
    def read_message(self):
        kind, data = None, bytearray()
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None
            kind = header[0]
            length = struct.unpack(">H", header[2:4])[0]
            data += self.recv_exact(length - 8) or b""
            if header[1] & 0x01:
                return kind, data

    def recv_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload, kind=0x04):
        chunks = [payload[i:i + PACKET_SIZE - 8] for i in range(0, len(payload), PACKET_SIZE - 8)] or [b""]
        for i, chunk in enumerate(chunks):
            last = 1 if i == len(chunks) - 1 else 0
            self.request.sendall(struct.pack(">BBHHBB", kind, last, len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk)

    def handle(self):
        db = self.server.database
        con = db.connect()
        try:
            while True:
                kind, data = self.read_message()
                if kind is None:
                    return
                if kind == 0x12:
                    self.prelogin()
                elif kind == 0x10:
                    if not self.login(data):
                        return
                elif kind in (0x01, 0x03):
                    self.send(self.execute(db, con, kind, data))
                elif kind == 0x06:
                    self.send(done(0xFD, 0x20))
                else:
                    self.send(error_token(SqlError("The stand-in does not take TDS packets of type 0x%02X." % kind)) + done(0xFD, 0x02))
        finally:
            con.close()

    def prelogin(self):
        options = [(0x00, bytes([10, 0, 0, 0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x04, b"\x00")]
        offset = len(options) * 5 + 1
        head, body = b"", b""
        for token, value in options:
            head += struct.pack(">BHH", token, offset + len(body), len(value))
            body += value
        self.send(head + b"\xFF" + body)

    def login(self, data):
        def field(at):
            offset, length = struct.unpack_from("<HH", data, at)
            return bytes(data[offset:offset + length * 2])
        user = field(40).decode("utf-16-le")
        password = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
        if (user, password) != (self.server.user, self.server.password):
            self.send(error_token(SqlError("Login failed for user '%s'." % user, 18456, 14)) + done(0xFD, 0x02))
            return False
        ack = struct.pack("<B", 1) + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("Microsoft SQL Server") + bytes([10, 0, 0, 0])
        env = bytes([7, 5]) + COLLATION + b"\x00"
        self.send(struct.pack("<BH", 0xAD, len(ack)) + ack + struct.pack("<BH", 0xE3, len(env)) + env + done(0xFD, 0))
        return True

    def execute(self, db, con, kind, data):
        pos = struct.unpack_from("<I", data, 0)[0]  # ALL_HEADERS
        try:
            if kind == 0x01:
                return self.tokens(db.run(con, data[pos:].decode("utf-16-le")), 0xFD) + done(0xFD, 0)
            name_length = struct.unpack_from("<H", data, pos)[0]
            pos += 2
            if name_length == 0xFFFF:
                name = {10: "sp_executesql"}.get(struct.unpack_from("<H", data, pos)[0], "")
                pos += 2
            else:
                name = data[pos:pos + name_length * 2].decode("utf-16-le")
                pos += name_length * 2
            pos += 2  # option flags
            args = []
            while pos < len(data) and data[pos] not in (0x80, 0xFF):
                pname = data[pos + 1:pos + 1 + data[pos] * 2].decode("utf-16-le")
                pos += 1 + data[pos] * 2 + 1
                value, pos = read_value(data, pos)
                args.append((pname, value))
            if name.lower() == "sp_executesql":
                results = db.run(con, args[0][1], dict(args[2:]))
            else:
                results = db.call(con, name, dict(args))
            return self.tokens(results, 0xFF) + struct.pack("<Bi", 0x79, 0) + done(0xFE, 0)
        except SqlError as e:
            return error_token(e) + done(0xFD if kind == 0x01 else 0xFE, 0x02)
        except Exception as e:
            return error_token(SqlError("%s: %s" % (type(e).__name__, e))) + done(0xFD if kind == 0x01 else 0xFE, 0x02)

    @staticmethod
    def tokens(results, done_token):
        out = b""
        for result in results:
            if isinstance(result, int):
                out += done(done_token, 0x11, result)
            else:
                out += result_set(*result) + done(done_token, 0x11, len(result[1]))
        return out


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description="SQL Server stand-in over SQLite")
    parser.add_argument("--ini", help="WebConfig.ini: listen on WOConnection's Server and Port")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=1433)
    parser.add_argument("--db", required=True, help="the SQLite file")
    parser.add_argument("--user", required=True)
    parser.add_argument("--password", required=True)
    parser.add_argument("--init", nargs="*", default=[], help="T-SQL scripts that a new file gets")
    args = parser.parse_args()
    if args.ini:
        ini = configparser.ConfigParser()
        ini.read(args.ini)
        args.host = ini.get("WOConnection", "Server", fallback=args.host)
        args.port = ini.getint("WOConnection", "Port", fallback=args.port)
    if not os.path.exists(args.db):
        fresh = Database(args.db + ".new")
        con = fresh.connect()
        for script in args.init:
            with open(script, encoding="utf-8-sig") as f:
                for batch in re.split(r"^\s*GO\s*$", f.read(), flags=re.M | re.I):
                    if batch.strip():
                        fresh.run(con, batch)
        con.close()
        os.replace(fresh.path, args.db)
    database = Database(args.db)
    server = Server((args.host, args.port), Handler)
    server.database, server.user, server.password = database, args.user, args.password
    print("sqlserver stand-in on %s:%d, database %s" % (args.host, args.port, args.db), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
