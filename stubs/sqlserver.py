# Stand-in for SQL Server, for running and testing the service where SQL Server can't be had.
# It is not SQL Server: it speaks just the TDS 7.4 that the managed SqlClient uses (PRELOGIN
# without encryption, LOGIN7 with any login, SQL batches and RPC) and runs the SQL in SQLite.
# Procedures made by CREATE PROCEDURE batches are kept in the SQLite file, in __procedures.
#
#   python3 stubs/sqlserver.py PORT DATABASE.sqlite SCHEMA.sql
import re
import socketserver
import sqlite3
import struct
import sys

UCS2 = 'utf-16-le'
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def b_varchar(text):
    return bytes([len(text)]) + text.encode(UCS2)


def us_varchar(text):
    data = text.encode(UCS2)
    return struct.pack('<H', len(data) // 2) + data


def done(token=0xFD, status=0, count=None):
    if count is not None and count >= 0:
        status |= 0x10
    return struct.pack('<BHHQ', token, status, 0, max(count or 0, 0))


def error(message):
    body = struct.pack('<iBB', 50000, 1, 16) + us_varchar(message) + b_varchar('sqlserver.py') + b_varchar('')
    body += struct.pack('<i', 1)
    return struct.pack('<BH', 0xAA, len(body)) + body


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


def result_set(description, rows):
    """COLMETADATA and ROW tokens: whole numbers as bigint, reals as float, the rest as nvarchar(max)."""
    kinds = []
    for i in range(len(description)):
        values = [row[i] for row in rows if row[i] is not None]
        if values and all(isinstance(v, int) for v in values):
            kinds.append('int')
        elif values and all(isinstance(v, (int, float)) for v in values):
            kinds.append('float')
        else:
            kinds.append('text')
    out = bytearray(struct.pack('<BH', 0x81, len(description)))
    for column, kind in zip(description, kinds):
        out += struct.pack('<IH', 0, 0x0001)
        out += {'int': b'\x26\x08', 'float': b'\x6D\x08'}.get(kind, b'\xE7\xFF\xFF' + COLLATION)
        out += b_varchar(column[0])
    for row in rows:
        out.append(0xD1)
        for value, kind in zip(row, kinds):
            if kind != 'text':
                out += b'\x00' if value is None else b'\x08' + struct.pack('<q' if kind == 'int' else '<d', value)
            elif value is None:
                out += b'\xFF' * 8
            else:
                data = str(value).encode(UCS2)
                out += struct.pack('<Q', len(data))
                if data:
                    out += struct.pack('<I', len(data)) + data
                out += struct.pack('<I', 0)
    return bytes(out)


def statements(sql):
    part = ''
    for piece in sql.split(';'):
        part += piece + ';'
        if sqlite3.complete_statement(part):
            if part.strip(' \r\n\t;'):
                yield part
            part = ''
    if part.strip(' \r\n\t;'):
        yield part


def to_sqlite(sql):
    """The T-SQL that SQLite reads otherwise: isnull(), identity columns, (max) and N'' literals."""
    sql = re.sub(r"\bN'", "'", re.sub(r'\bisnull\s*\(', 'ifnull(', sql, flags=re.I))
    sql = re.sub(r'\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)', 'integer', sql, flags=re.I)
    return re.sub(r'\(\s*max\s*\)', '', sql, flags=re.I)


def execute(db, sql, params=None):
    """Runs a batch statement by statement; yields each one's cursor."""
    created = re.match(r'\s*create\s+proc(?:edure)?\s+(?:dbo\.)?\[?(\w+)\]?.*?\bas\b(.*)$', sql, re.I | re.S)
    if created:
        db.execute('insert or replace into __procedures values (?, ?)', (created.group(1).lower(), created.group(2)))
        return
    for statement in statements(to_sqlite(sql)):
        names = re.findall(r'@(\w+)', statement)
        yield db.execute(statement, {n: params.get(n.lower()) for n in names} if params is not None else ())


def run(db, sql, params=None, token=0xFD):
    """The tokens of a batch; a procedure's statements end in DONEINPROC (0xFF), not DONE."""
    results = []
    try:
        for cursor in execute(db, sql, params):
            if cursor.description:
                rows = cursor.fetchall()
                results.append((result_set(cursor.description, rows), len(rows)))
            else:
                results.append((b'', cursor.rowcount))
    except sqlite3.Error as e:
        failed = error(str(e)) + done(token, 0x02)
    else:
        failed = b'' if results else done(token)
    return b''.join(tokens + done(token, 0x01 if i + 1 < len(results) or failed else 0, count)
                    for i, (tokens, count) in enumerate(results)) + failed


def read_value(data, pos):
    """One RPC parameter: TYPE_INFO then its value, for the types SqlParameter sends."""
    kind = data[pos]
    pos += 1
    if kind in (0x26, 0x68, 0x6D):                     # INTN, BITN, FLTN
        pos += 1
        size = data[pos]
        raw = data[pos + 1:pos + 1 + size]
        fmt = {1: '<B', 2: '<h', 4: '<i' if kind != 0x6D else '<f', 8: '<q' if kind != 0x6D else '<d'}
        return (struct.unpack(fmt[size], raw)[0] if size else None), pos + 1 + size
    if kind in (0xE7, 0xA7, 0xEF, 0xAF):               # NVARCHAR, VARCHAR, NCHAR, CHAR
        maxlen = struct.unpack_from('<H', data, pos)[0]
        pos += 7
        encoding = UCS2 if kind in (0xE7, 0xEF) else 'latin-1'
        if maxlen == 0xFFFF:                           # (max): PLP chunks
            total = struct.unpack_from('<Q', data, pos)[0]
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            raw = b''
            while True:
                size = struct.unpack_from('<I', data, pos)[0]
                pos += 4
                if not size:
                    return raw.decode(encoding), pos
                raw += data[pos:pos + size]
                pos += size
        size = struct.unpack_from('<H', data, pos)[0]
        if size == 0xFFFF:
            return None, pos + 2
        return data[pos + 2:pos + 2 + size].decode(encoding), pos + 2 + size
    if kind in (0x63, 0x23):                           # NTEXT, TEXT
        pos += 4 + 5
        size = struct.unpack_from('<i', data, pos)[0]
        if size < 0:
            return None, pos + 4
        return data[pos + 4:pos + 4 + size].decode(UCS2 if kind == 0x63 else 'latin-1'), pos + 4 + size
    raise ValueError('parameter type 0x%02X is not supported by this stand-in' % kind)


def rpc(db, data):
    pos = struct.unpack_from('<I', data, 0)[0]         # past ALL_HEADERS
    size = struct.unpack_from('<H', data, pos)[0]
    if size == 0xFFFF:
        name = {10: 'sp_executesql'}.get(struct.unpack_from('<H', data, pos + 2)[0], '')
        pos += 4
    else:
        name = data[pos + 2:pos + 2 + size * 2].decode(UCS2)
        pos += 2 + size * 2
    pos += 2                                           # option flags
    values, named = [], {}
    while pos < len(data):
        size = data[pos]
        param = data[pos + 1:pos + 1 + size * 2].decode(UCS2).lstrip('@').lower()
        value, pos = read_value(data, pos + 2 + size * 2)
        values.append(value)
        named[param] = value
    name = name.split('.')[-1].strip('[]').lower()
    if name == 'sp_executesql':
        out = run(db, values[0], named, 0xFF)
    else:
        row = db.execute('select body from __procedures where name = ?', (name,)).fetchone()
        if row is None:
            return error("Could not find stored procedure '%s'." % name) + done(0xFE, 0x02)
        out = run(db, row[0], named, 0xFF)
    return out + struct.pack('<Bi', 0x79, 0) + done(0xFE)


def connect(path):
    db = sqlite3.connect(path, isolation_level=None, check_same_thread=False, timeout=30)
    db.execute('create table if not exists __procedures (name text primary key, body text)')
    return db


class Session(socketserver.BaseRequestHandler):
    def receive(self):
        kind, message = None, b''
        while True:
            header = self.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.read(length - 8)
            if status & 0x01:
                return kind, message

    def read(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                break
            data += chunk
        return data

    def send(self, payload, kind=0x04):
        for number, start in enumerate(range(0, max(len(payload), 1), 4088)):
            part = payload[start:start + 4088]
            last = start + 4088 >= len(payload)
            self.request.sendall(struct.pack('>BBHHBB', kind, 1 if last else 0, len(part) + 8, 0, (number + 1) % 256, 0) + part)

    def handle(self):
        db = connect(self.server.path)
        try:
            while True:
                kind, data = self.receive()
                if kind is None:
                    return
                if kind == 0x12:                       # PRELOGIN: version 15.0, encryption not supported
                    self.send(b'\x00\x00\x10\x00\x06\x01\x00\x16\x00\x01\x04\x00\x17\x00\x01\xFF'
                              b'\x0F\x00\x07\xD0\x00\x00\x02\x00')
                elif kind == 0x10:                     # LOGIN7: any login
                    ack = struct.pack('<B', 1) + bytes([0x74, 0, 0, 4]) + b_varchar('sqlserver.py') + bytes([15, 0, 7, 0xD0])
                    self.send(envchange(1, b_varchar('EasySchool'), b_varchar('master'))
                              + envchange(7, bytes([5]) + COLLATION, b'\x00')
                              + struct.pack('<BH', 0xAD, len(ack)) + ack + done())
                elif kind == 0x01:                     # SQL batch, past ALL_HEADERS
                    self.send(run(db, data[struct.unpack_from('<I', data, 0)[0]:].decode(UCS2)))
                elif kind == 0x03:
                    try:
                        self.send(rpc(db, data))
                    except (ValueError, IndexError, struct.error) as e:
                        self.send(error(str(e)) + done(0xFE, 0x02))
                else:                                  # attention and the rest: acknowledged
                    self.send(done(status=0x20 if kind == 0x06 else 0))
        finally:
            db.close()


def main():
    port, path, schema = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    db = connect(path)
    with open(schema, encoding='utf-8-sig') as f:
        for batch in re.split(r'^\s*GO\s*$', f.read(), flags=re.I | re.M):
            try:
                for cursor in execute(db, batch):
                    pass
            except sqlite3.Error as e:                # e.g. tables that the file already holds
                print('schema: %s' % e, file=sys.stderr)
    db.close()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Session)
    server.path = path
    print('listening on 127.0.0.1:%d' % port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
