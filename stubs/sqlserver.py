# Stand-in for SQL Server: speaks the part of TDS that SqlClient and EF send, on 127.0.0.1:1433, and hands the T-SQL on to SQLite.
import re, socketserver, sqlite3, struct, sys
from datetime import datetime, timedelta
DB = sys.argv[1]
sqlite3.connect(DB).executescript('create table if not exists Visits(customerCode, ipAddress, customerEmail, siteID, timeStamp);'
                                  'create table if not exists customerCodes(ID integer primary key, customerCode1, visitorID)')
u = lambda s: s.encode('utf-16-le')
bv = lambda s: bytes([len(s)]) + u(s)
tok = lambda t, b: struct.pack('<BH', t, len(b)) + b
done = lambda t, st, n=0: struct.pack('<BHHQ', t, st, 0, n)
env = lambda t, new, old: tok(0xE3, bytes([t]) + new + old)
COLL, XID = b'\x09\x04\xd0\x00\x34', b'\x08' + bytes(7) + b'\x01'
PRELOGIN = struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 255) + bytes([16, 0, 0, 0, 0, 0, 2])
LOGIN = (env(1, bv('PhoneWebAttribution'), bv('master')) + env(7, b'\x05' + COLL, b'\0')
         + tok(0xAD, b'\x01\x74\x00\x00\x04' + bv('SQL Server') + bytes([16, 0, 0, 0])) + done(0xFD, 0))
TRAN = {5: (8, 'begin'), 7: (9, 'commit'), 8: (10, 'rollback')}

def params(m):
    i, ps = 6, []  # after proc id 10 (sp_executesql) and the option flags
    while i < len(m):
        name = m[i + 1:i + 1 + 2 * m[i]].decode('utf-16-le')
        i += 2 + 2 * m[i]
        if m[i] == 0xE7:  # NVARCHAR
            n, = struct.unpack_from('<H', m, i + 8)
            v, i = (None, i + 10) if n == 0xFFFF else (m[i + 10:i + 10 + n].decode('utf-16-le'), i + 10 + n)
        elif m[i] == 0x6F:  # DATETIMN
            n, i = m[i + 2], i + 3
            v = None
            if n:
                d, t = struct.unpack_from('<iI', m, i)
                v = (datetime(1900, 1, 1) + timedelta(d, t / 300)).strftime('%Y-%m-%d %H:%M:%S')
            i += n
        else:
            raise sqlite3.NotSupportedError('parameter type %d' % m[i])
        ps.append((name[1:], v))
    return ps[0][1], dict(ps[2:])

def results(c):
    rows = c.fetchall()
    cols = [[r[k] for r in rows if r[k] is not None] for k in range(len(c.description))]
    ints = [bool(v) and all(type(x) is int for x in v) for v in cols]
    b = struct.pack('<BH', 0x81, len(cols))
    for d, i in zip(c.description, ints):
        b += b'\0\0\0\0\x01\0' + (b'\x26\x04' if i else b'\xe7\x40\x1f' + COLL) + bv(d[0])
    for r in rows:
        b += b'\xd1'
        for v, i in zip(r, ints):
            if v is None: b += b'\0' if i else b'\xff\xff'
            elif i: b += struct.pack('<Bi', 4, v)
            else: v = u(str(v)); b += struct.pack('<H', len(v)) + v
    return b, len(rows)

def run(db, t, m):
    rpc = t == 3
    end = 0xFE if rpc else 0xFD  # DONEPROC ends an RPC, DONE a batch
    try:
        if t == 0x0E:
            e, q = TRAN[m[0]]
            db.execute(q)
            return (env(e, XID, b'\0') if e == 8 else env(e, b'\0', XID)) + done(0xFD, 0)
        sql, ps = params(m) if rpc else (m.decode('utf-16-le'), {})
        sql = re.sub(r'(?i)\binsert\s+(?!into\b)', 'insert into ', re.sub(r'(?i)\btruncate\s+table\b', 'delete from', sql))
        sql = re.sub(r'(?im)^(?=select\b)', ';', sql.replace('@@ROWCOUNT', 'changes()').replace('scope_identity()', 'last_insert_rowid()'))
        stmts, q = [], ''
        for part in sql.split(';'):
            q += part + ';'
            if sqlite3.complete_statement(q):
                stmts += [q] if q.strip('; \r\n\t') else []
                q = ''
        out = b''
        for k, q in enumerate(stmts):
            c = db.execute(q, ps)
            b, n = results(c) if c.description else (b'', max(c.rowcount, 0))
            last = k == len(stmts) - 1
            out += b + done(end if last or not rpc else 0xFF, 0x10 | (not last), n)
        return out or done(end, 0)
    except sqlite3.Error as e:
        msg = str(e)
        return tok(0xAA, struct.pack('<iBBH', 50000, 1, 16, len(msg)) + u(msg) + bv('sqlserver') + bv('') + bytes(4)) + done(end, 2)

class Session(socketserver.StreamRequestHandler):
    def handle(self):
        db = sqlite3.connect(':memory:', isolation_level=None)
        db.execute('attach ? as dbo', (DB,))
        db.create_function('serverproperty', 1, lambda name: 3)
        while True:
            m = b''
            while True:
                h = self.rfile.read(8)
                if len(h) < 8: return
                t, status, n = struct.unpack('>BBH', h[:4])
                m += self.rfile.read(n - 8)
                if status & 1: break
            if t in (1, 3, 0x0E): m = m[struct.unpack('<I', m[:4])[0]:]  # skip ALL_HEADERS
            r = {0x12: PRELOGIN, 0x10: LOGIN}.get(t) or run(db, t, m)
            for i in range(0, len(r), 4088):
                self.wfile.write(struct.pack('>BBHHBB', 4, i + 4088 >= len(r), len(r[i:i + 4088]) + 8, 0, 1, 0) + r[i:i + 4088])

socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Session).serve_forever()
