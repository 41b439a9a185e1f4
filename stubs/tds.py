# Stand-in for SQL Server (not SQL Server): a small TDS 7.4 server over sqlite3 that serves only
# what the page's System.Data.SqlClient sends. Usage: python3 stubs/tds.py PORT DBFILE
# The SQLite file is made from db/schema.sql and db/sample.sql when it is missing.
import os, re, socketserver, sqlite3, struct, sys
from decimal import Decimal

sqlite3.register_converter('money', lambda b: Decimal(b.decode()))
COLLATION = b'\x09\x04\xd0\x00\x34'
TYPES = {int: b'\x26\x04', float: b'\x6d\x08', Decimal: b'\x6e\x08', str: b'\xe7\x40\x1f' + COLLATION}


def bvarchar(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def done(status, count=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, count)


def envchange(kind, new, old):
    body = bytes([kind, len(new)]) + new + bytes([len(old)]) + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def value(t, v):
    if v is None:
        return b'\xff\xff' if t is str else b'\x00'
    if t is str:
        e = str(v).encode('utf-16le')
        return struct.pack('<H', len(e)) + e
    if t is int:
        return struct.pack('<Bi', 4, v)
    if t is float:
        return struct.pack('<Bd', 8, v)
    m = int(Decimal(v) * 10000)
    return struct.pack('<BiI', 8, m >> 32, m & 0xFFFFFFFF)


def result(cur):
    rows = cur.fetchall()
    types = []
    for i in range(len(cur.description)):
        seen = {type(r[i]) for r in rows if r[i] is not None}
        types.append(next((t for t in (str, Decimal, float) if t in seen), int if seen else str))
    out = struct.pack('<BH', 0x81, len(types))
    for d, t in zip(cur.description, types):
        out += struct.pack('<IH', 0, 1) + TYPES[t] + bvarchar(d[0])
    for r in rows:
        out += b'\xd1' + b''.join(value(t, v) for t, v in zip(types, r))
    return out + done(0x10, len(rows))


def tsql(sql):
    # T-SQL that SQLite lacks: IsNull(a,b) and DELETE t FROM t alias JOIN ...; parameter names
    # are matched case-insensitively as SQL Server does.
    sql = re.sub(r'(?i)\bisnull\s*\(', 'ifnull(', sql)
    sql = re.sub(r'(?is)^\s*delete\s+(\w+)\s+from\s+\1\s+(\w+)\s+(.*)$',
                 r'DELETE FROM \1 WHERE rowid IN (SELECT \2.rowid FROM \1 \2 \3)', sql)
    return re.sub(r'@(\w+)', lambda m: ':' + m.group(1).lower(), sql)


def rpc_params(data, p):
    """sp_executesql: the statement, the declarations, then the parameters as {name: value}."""
    p += 4 if struct.unpack_from('<H', data, p)[0] == 0xFFFF else 2 + 2 * data[p]
    p += 2
    params = []
    while p < len(data):
        name = data[p + 1:p + 1 + 2 * data[p]].decode('utf-16le').lower()
        p += 2 + 2 * data[p]
        t = data[p]
        if t in (0xE7, 0xA7):
            n = struct.unpack_from('<H', data, p + 8)[0]
            raw, p = data[p + 10:p + 10 + n], p + 10 + (0 if n == 0xFFFF else n)
            v = None if n == 0xFFFF else raw.decode('utf-16le' if t == 0xE7 else 'cp1252')
        else:
            n = data[p + 2]
            raw, p = data[p + 3:p + 3 + n], p + 3 + n
            if n == 8 and t == 0x6E:  # money sends its high half first
                raw = raw[4:] + raw[:4]
            if n == 0:
                v = None
            elif t == 0x6D:
                v = struct.unpack('<d' if n == 8 else '<f', raw)[0]
            else:
                v = int.from_bytes(raw, 'little', signed=True)
                if t == 0x6E:
                    v = Decimal(v) / 10000
                    v = int(v) if v == int(v) else float(v)
        params.append((name[1:], v))
    return params[0][1], dict(params[2:])


class Handler(socketserver.BaseRequestHandler):
    def recv(self, n):
        buf = b''
        while len(buf) < n:
            part = self.request.recv(n - len(buf))
            if not part:
                raise EOFError
            buf += part
        return buf

    def send(self, data):
        for i in range(0, len(data), 4088):
            last = i + 4088 >= len(data)
            chunk = data[i:i + 4088]
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, 1, 0) + chunk)

    def handle(self):
        db = sqlite3.connect(self.server.path, isolation_level=None, timeout=30,
                             detect_types=sqlite3.PARSE_DECLTYPES)
        try:
            while True:
                data = b''
                while True:
                    kind, status, length = struct.unpack('>BBH', self.recv(8)[:4])
                    data += self.recv(length - 8)
                    if status & 1:
                        break
                self.send(self.answer(db, kind, data))
        except (EOFError, ConnectionError):
            pass
        finally:
            db.close()  # an open transaction is rolled back

    def answer(self, db, kind, data):
        if kind == 0x12:  # PRELOGIN: VERSION, ENCRYPTION not supported
            return b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + b'\x0f\x00\x07\xd0\x00\x00' + b'\x02'
        if kind == 0x10:  # LOGIN7
            ack = b'\x01\x74\x00\x00\x04' + bvarchar('tds.py') + b'\x0f\x00\x07\xd0'
            return envchange(7, COLLATION, b'') + b'\xad' + struct.pack('<H', len(ack)) + ack + done(0)
        p = struct.unpack_from('<I', data)[0]  # ALL_HEADERS
        if kind == 0x0E:  # transaction manager request
            req = struct.unpack_from('<H', data, p)[0]
            desc = struct.pack('<Q', 1)
            db.execute({5: 'BEGIN', 7: 'COMMIT', 8: 'ROLLBACK'}[req])
            return (envchange(8, desc, b'') if req == 5 else envchange(req + 2, b'', desc)) + done(0)
        sql, params = (data[p:].decode('utf-16le'), {}) if kind == 0x01 else rpc_params(data, p)
        try:
            cur = db.execute(tsql(sql), params)
        except sqlite3.Error as e:
            msg = str(e).encode('utf-16le')
            body = struct.pack('<iBBH', 50000, 1, 16, len(msg) // 2) + msg + b'\x00\x00' + struct.pack('<i', 1)
            return b'\xaa' + struct.pack('<H', len(body)) + body + done(0x02)
        return result(cur) if cur.description else done(0x10, max(cur.rowcount, 0))


if __name__ == '__main__':
    port, path = int(sys.argv[1]), sys.argv[2]
    if not os.path.exists(path):
        db = sqlite3.connect(path)
        for name in ('schema.sql', 'sample.sql'):
            db.executescript(open(os.path.join(os.path.dirname(__file__), '..', 'db', name), encoding='utf-8').read())
        db.execute('PRAGMA journal_mode=WAL')
        db.close()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', port), Handler)
    server.path = path
    server.serve_forever()
