#!/usr/bin/env python3
"""Stand-in for a Microsoft SQL Server (Express) instance, for this project's tests and example.

It answers SQL Server Browser requests (SSRP, UDP 1434) for one instance name and speaks TDS 7.4 on
a TCP port of the loopback addresses: pre-login without encryption, login against its logins (sa
with the password given here, and the logins that sp_addlogin creates), SQL batches, RPC calls
(sp_executesql with parameters and procedures by name) and the transaction requests that Entity
Framework sends. Each database is an SQLite file in the data folder, so what one run writes the
next run reads. It runs on SQLite only the T-SQL that this project sends; anything else gets an
error back as SQL Server answers a statement it cannot run.

    python3 sqlserver.py --data DIR --sa-password PWD [--instance SQLTIMECARD] [--port 14330]
"""
import argparse
import datetime
import json
import os
import re
import socket
import socketserver
import sqlite3
import struct
import sys
import threading

VERSION = (14, 0, 1000)
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
TERMINATORS = {'SELECT', 'INSERT', 'UPDATE', 'DELETE', 'IF', 'BEGIN', 'END', 'ELSE', 'EXEC', 'EXECUTE',
               'CREATE', 'DROP', 'ALTER', 'USE', 'BACKUP', 'SET', 'DECLARE', 'PRINT', 'RETURN'}


class SqlError(Exception):
    def __init__(self, number, message, severity=16):
        super().__init__(message)
        self.number, self.message, self.severity = number, message, severity


class Int4(int): pass
class Int8(int): pass


def parse_datetime(text):
    text = text.decode() if isinstance(text, bytes) else text
    for fmt in ('%Y-%m-%d %H:%M:%S.%f', '%Y-%m-%d %H:%M:%S', '%Y-%m-%dT%H:%M:%S.%f', '%Y-%m-%dT%H:%M:%S', '%Y-%m-%d'):
        try:
            return datetime.datetime.strptime(text, fmt)
        except ValueError:
            pass
    raise SqlError(241, 'Conversion failed when converting date and/or time from character string.')


for name in ('INT', 'INTEGER'):
    sqlite3.register_converter(name, lambda b: Int4(int(b)))
sqlite3.register_converter('DATETIME', parse_datetime)


# ---------------------------------------------------------------- T-SQL tokens and statements

TOKEN = re.compile(r"""(?P<ws>\s+|--[^\n]*|/\*.*?\*/)|(?P<str>N?'(?:[^']|'')*')|(?P<br>\[[^\]]*\])|(?P<var>@@?\w+)
    |(?P<num>\d+(?:\.\d+)?)|(?P<word>[A-Za-z_#][\w$#]*)|(?P<op><>|!=|<=|>=|[^\s])""", re.S | re.X)


class Tok:
    def __init__(self, kind, text):
        self.kind, self.text = kind, text
        self.up = text.upper() if kind == 'word' else None

    def __repr__(self):
        return self.text


def tokenize(sql):
    return [Tok(m.lastgroup, m.group()) for m in TOKEN.finditer(sql) if m.lastgroup != 'ws']


def ident(tok):
    return tok.text[1:-1] if tok.kind == 'br' else tok.text


def split_statements(toks):
    """Parses a token list into statements: ('if', cond, then, else), ('block', [...]) or ('stmt', toks)."""
    out, i = [], 0
    while i < len(toks):
        node, i = parse_statement(toks, i)
        if node:
            out.append(node)
    return out


def parse_statement(toks, i):
    t = toks[i]
    if t.text == ';':
        return None, i + 1
    if t.up == 'IF':
        j = i + 1
        if toks[j].up == 'NOT':
            j += 1
        if toks[j].up != 'EXISTS':
            raise SqlError(156, "Incorrect syntax near the keyword 'IF': only IF [NOT] EXISTS (...) is supported.", 15)
        j = skip_parens(toks, j + 1)
        cond = toks[i + 1:j]
        then, j = parse_statement(toks, j)
        other = None
        while j < len(toks) and toks[j].text == ';':
            j += 1
        if j < len(toks) and toks[j].up == 'ELSE':
            other, j = parse_statement(toks, j + 1)
        return ('if', cond, then, other), j
    if t.up == 'BEGIN':
        body, j = [], i + 1
        while toks[j].up != 'END':
            node, j = parse_statement(toks, j)
            if node:
                body.append(node)
        return ('block', body), j + 1
    first = t.up
    if first == 'CREATE' and toks[i + 1].up in ('VIEW', 'PROCEDURE', 'PROC'):
        return ('stmt', toks[i:]), len(toks)
    j, depth, cases, values = i + 1, 0, 0, False
    while j < len(toks):
        u, x = toks[j].up, toks[j].text
        if x == '(':
            depth += 1
        elif x == ')':
            depth -= 1
        elif depth == 0:
            if x == ';':
                break
            if u == 'CASE':
                cases += 1
            elif u == 'END' and cases:
                cases -= 1
            elif u == 'VALUES':
                values = True
            elif u in TERMINATORS and not (cases and u == 'ELSE') and not (
                    (u == 'SET' and first in ('UPDATE', 'ALTER')) or (u == 'IF' and first == 'DROP')
                    or (u == 'SELECT' and first == 'INSERT' and not values)):
                break
        j += 1
    return ('stmt', toks[i:j]), j


def skip_parens(toks, j):
    depth = 0
    while True:
        depth += {'(': 1, ')': -1}.get(toks[j].text, 0)
        j += 1
        if depth == 0:
            return j


SYSTEM_TABLES = {('SYS', 'DATABASES'): 'temp_databases', ('MASTER', 'SYSDATABASES'): 'temp_databases',
                 ('SYS', 'SERVER_PRINCIPALS'): 'temp_logins',
                 ('SYS', 'DATABASE_PRINCIPALS'): '__users'}
FUNCTIONS = {'SCOPE_IDENTITY': 'last_insert_rowid'}


def to_sqlite(toks):
    """Rewrites T-SQL tokens into SQLite text: schema prefixes, N'' literals, TOP, system views."""
    clean, k = [], 0
    while k < len(toks):
        if ident(toks[k]).upper() == 'DBO' and k + 1 < len(toks) and toks[k + 1].text == '.':
            k += 2
            continue
        clean.append(toks[k])
        k += 1
    toks = clean
    out, limits, depth, k = [], [], 0, 0
    while k < len(toks):
        t = toks[k]
        key = (ident(t).upper(), ident(toks[k + 2]).upper()) if k + 2 < len(toks) and toks[k + 1].text == '.' else None
        if key in SYSTEM_TABLES:
            out.append(SYSTEM_TABLES[key])
            k += 3
            continue
        if t.up == 'TOP':
            if toks[k + 1].text == '(':
                count, k = toks[k + 2].text, k + 4
            else:
                count, k = toks[k + 1].text, k + 2
            limits.append((depth, count))
            continue
        if t.text in ('(', ')') or t.text == ';':
            if t.text == ')' or t.text == ';':
                while limits and limits[-1][0] == depth:
                    out.append('LIMIT ' + limits.pop()[1])
            depth += {'(': 1, ')': -1}.get(t.text, 0)
        if t.kind == 'str' and t.text[0] in 'Nn':
            out.append(t.text[1:])
        elif t.up in FUNCTIONS and k + 1 < len(toks) and toks[k + 1].text == '(':
            out.append(FUNCTIONS[t.up])
        elif t.up == 'INSERT' and k + 1 < len(toks) and toks[k + 1].up != 'INTO':
            out.append('INSERT INTO')
        elif t.up == 'IDENTITY' and toks[k + 1].text == '(':
            out[-1] = 'INTEGER' if out and out[-1].upper() == 'INT' else out[-1]
            k = skip_parens(toks, k + 1)
            out.append('PRIMARY KEY AUTOINCREMENT')
            while k < len(toks) and toks[k].up in ('NOT', 'NULL', 'PRIMARY', 'KEY'):
                k += 1
            continue
        elif t.text == '(' and k + 2 < len(toks) and toks[k + 1].up == 'MAX' and toks[k + 2].text == ')':
            k += 3
            depth -= 1
            continue
        elif t.text.upper() == '@@ROWCOUNT':
            out.append('changes()')
        elif t.text.upper() == '@@IDENTITY':
            out.append('last_insert_rowid()')
        elif t.kind == 'var':
            out.append(t.text.lower())
        else:
            out.append(t.text)
        k += 1
    out.extend('LIMIT ' + count for _, count in reversed(limits))
    return ' '.join(out)


# ---------------------------------------------------------------- server state and sessions

class Server:
    def __init__(self, data, sa_password, instance, port):
        self.data, self.instance, self.port = data, instance, port
        self.lock = threading.Lock()
        os.makedirs(data, exist_ok=True)
        self.logins_file = os.path.join(data, 'logins.json')
        self.logins = json.load(open(self.logins_file)) if os.path.exists(self.logins_file) else {}
        self.logins['sa'] = {'password': sa_password, 'sysadmin': True}
        if not self.find_db('master'):
            self.create_db('master')

    def save_logins(self):
        with open(self.logins_file, 'w') as f:
            json.dump(self.logins, f)

    def databases(self):
        return sorted(f[:-7] for f in os.listdir(self.data) if f.endswith('.sqlite'))

    def find_db(self, name):
        return next((d for d in self.databases() if d.lower() == name.lower()), None)

    def path(self, name):
        return os.path.join(self.data, name + '.sqlite')

    def create_db(self, name):
        if self.find_db(name):
            raise SqlError(1801, f"Database '{name}' already exists. Choose a different database name.")
        con = sqlite3.connect(self.path(name))
        con.executescript('CREATE TABLE __users (name TEXT COLLATE NOCASE PRIMARY KEY, roles TEXT DEFAULT "");'
                          'CREATE TABLE __procs (name TEXT COLLATE NOCASE PRIMARY KEY, body TEXT);')
        con.close()


class Session:
    def __init__(self, server, login, database):
        self.server, self.login, self.login_db = server, login, database
        self.con = None
        self.use(database)

    def use(self, name):
        found = self.server.find_db(name)
        if not found:
            raise SqlError(911, f"Database '{name}' does not exist. Make sure that the name is entered correctly.")
        if self.con:
            self.con.close()
        self.database = found
        self.con = sqlite3.connect(self.server.path(found), isolation_level=None, timeout=30,
                                   detect_types=sqlite3.PARSE_DECLTYPES, check_same_thread=False)
        self.con.execute('PRAGMA foreign_keys = ON')
        self.con.create_function('serverproperty', 1, self.serverproperty)
        self.con.create_function('is_srvrolemember', 2, self.is_srvrolemember)

    def reset(self):
        if self.con.in_transaction:
            self.con.execute('ROLLBACK')
        self.use(self.login_db)

    @staticmethod
    def serverproperty(name):
        return {'ENGINEEDITION': 4}.get(str(name).upper())

    def is_srvrolemember(self, role, login):
        entry = self.server.logins.get(login)
        return None if entry is None else int(str(role).lower() == 'sysadmin' and entry['sysadmin'])

    # -- execution: returns a list of (columns, rows, rowcount)
    def run(self, sql, params):
        results = []
        for node in split_statements(tokenize(sql)):
            self.execute(node, params, results)
        return results

    def execute(self, node, params, results):
        kind = node[0]
        if kind == 'block':
            for child in node[1]:
                self.execute(child, params, results)
        elif kind == 'if':
            if self.query('SELECT CASE WHEN ' + to_sqlite(node[1]) + ' THEN 1 ELSE 0 END', params, node[1])[1][0][0]:
                node[2] and self.execute(node[2], params, results)
            elif node[3]:
                self.execute(node[3], params, results)
        else:
            self.statement(node[1], params, results)

    def value(self, tok, params):
        if tok.kind == 'var':
            return params.get(tok.text[1:].lower())
        if tok.kind == 'str':
            return tok.text.lstrip('Nn')[1:-1].replace("''", "'")
        if tok.kind == 'num':
            return int(tok.text)
        return None if tok.up == 'NULL' else ident(tok)

    def statement(self, toks, params, results):
        words = [t.up or ident(t).upper() for t in toks[:3]]
        first = words[0]
        if first == 'USE':
            self.use(ident(toks[1]))
        elif first == 'SET' or (first == 'ALTER' and words[1] == 'DATABASE'):
            if first == 'ALTER' and not self.server.find_db(ident(toks[2])):
                raise SqlError(5011, f"User does not have permission to alter database '{ident(toks[2])}', the database does not exist, or the database is not in a state that allows access checks.")
        elif first == 'CREATE' and words[1] == 'DATABASE':
            self.server.create_db(ident(toks[2]))
        elif first == 'DROP' and words[1] == 'DATABASE':
            if_exists = words[2] == 'IF'
            name = ident(toks[4] if if_exists else toks[2])
            found = self.server.find_db(name)
            if found and found.lower() != 'master':
                os.remove(self.server.path(found))
            elif not if_exists:
                raise SqlError(3701, f"Cannot drop the database '{name}', because it does not exist or you do not have permission.")
        elif first == 'CREATE' and words[1] in ('PROCEDURE', 'PROC'):
            body = next(k for k, t in enumerate(toks) if t.up == 'AS')
            name = ident([t for t in toks[2:body] if t.text != '.'][-1])
            self.con.execute('INSERT INTO __procs (name, body) VALUES (?, ?)', (name, ' '.join(t.text for t in toks[body + 1:])))
        elif first == 'BACKUP':
            database = self.server.find_db(str(self.value(toks[2], params)))
            target = str(self.value(toks[toks.index(next(t for t in toks if t.up == 'DISK')) + 2], params)).replace('\\', '/')
            if not database:
                raise SqlError(3201, f'Database does not exist. BACKUP DATABASE is terminating abnormally.')
            with sqlite3.connect(self.server.path(database)) as source, sqlite3.connect(target) as copy:
                source.backup(copy)
            results.append((None, None, None))
        elif first in ('EXEC', 'EXECUTE'):
            name_end = 2 if len(toks) < 3 or toks[2].text != '.' else 4
            name = ident(toks[name_end - 1])
            args, named = [], {}
            for part in ' '.join(t.text for t in toks[name_end:]).split(','):
                part_toks = tokenize(part)
                if len(part_toks) >= 3 and part_toks[1].text == '=':
                    named[part_toks[0].text[1:].lower()] = self.value(part_toks[2], params)
                elif part_toks:
                    args.append(self.value(part_toks[0], params))
            self.call(name, args, named, results)
        elif first in ('SELECT', 'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP'):
            columns, rows, count = self.query(to_sqlite(toks), params, toks)
            results.append((columns, rows, count if first in ('INSERT', 'UPDATE', 'DELETE') else None))
        else:
            raise SqlError(156, f"Incorrect syntax near the keyword '{toks[0].text}'.", 15)

    def query(self, sql, params, toks):
        if 'temp_databases' in sql:
            self.con.execute('CREATE TEMP TABLE IF NOT EXISTS temp_databases (name TEXT COLLATE NOCASE)')
            self.con.execute('DELETE FROM temp_databases')
            self.con.executemany('INSERT INTO temp_databases VALUES (?)', [(d,) for d in self.server.databases()])
        if 'temp_logins' in sql:
            self.con.execute('CREATE TEMP TABLE IF NOT EXISTS temp_logins (name TEXT COLLATE NOCASE, is_sysadmin INT)')
            self.con.execute('DELETE FROM temp_logins')
            self.con.executemany('INSERT INTO temp_logins VALUES (?, ?)', [(n, int(l['sysadmin'])) for n, l in self.server.logins.items()])
        names = {t.text[1:].lower() for t in toks if t.kind == 'var' and not t.text.startswith('@@')}
        try:
            cursor = self.con.execute(sql, {n: params.get(n) for n in names})
        except sqlite3.Error as exc:
            sys.stderr.write(f'sqlserver stand-in: {exc}: {sql}\n')
            raise SqlError(102, f"Incorrect syntax near '{toks[0].text}': {exc}", 15)
        if cursor.description is None:
            return None, None, cursor.rowcount
        return [d[0] for d in cursor.description], cursor.fetchall(), None

    def call(self, name, args, named, results):
        """Runs a system procedure or a stored procedure of the current database."""
        system = {'sp_addlogin': ['loginame', 'passwd', 'defdb'], 'sp_password': ['old', 'new', 'loginame'],
                  'sp_grantdbaccess': ['loginame', 'name_in_db'], 'sp_addrolemember': ['rolename', 'membername']}
        if name.lower() in system:
            a = dict(zip(system[name.lower()], args))
            a.update(named)
            logins = self.server.logins
            with self.server.lock:
                if name.lower() == 'sp_addlogin':
                    if a['loginame'] in logins:
                        raise SqlError(15025, f"The server principal '{a['loginame']}' already exists.")
                    logins[a['loginame']] = {'password': a['passwd'], 'sysadmin': False}
                elif name.lower() == 'sp_password':
                    if a['loginame'] not in logins:
                        raise SqlError(15151, f"Cannot alter the login '{a['loginame']}', because it does not exist or you do not have permission.")
                    logins[a['loginame']]['password'] = a['new']
                self.server.save_logins()
            if name.lower() == 'sp_grantdbaccess':
                self.con.execute('INSERT INTO __users (name) VALUES (?)', (a.get('name_in_db') or a['loginame'],))
            elif name.lower() == 'sp_addrolemember':
                if not self.con.execute('UPDATE __users SET roles = roles || ? || ";" WHERE name = ?', (a['rolename'], a['membername'])).rowcount:
                    raise SqlError(15410, f"User or role '{a['membername']}' does not exist in this database.")
            return
        row = self.con.execute('SELECT body FROM __procs WHERE name = ?', (name,)).fetchone()
        if not row:
            raise SqlError(2812, f"Could not find stored procedure '{name}'.")
        for node in split_statements(tokenize(row[0])):
            self.execute(node, {}, results)


# ---------------------------------------------------------------- TDS encoding

def us_varchar(text):
    data = text.encode('utf-16-le')
    return struct.pack('<H', len(data) // 2) + data


def b_varchar(text):
    data = text.encode('utf-16-le')
    return bytes([len(data) // 2]) + data


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def done(token, status, count=None):
    return bytes([token]) + struct.pack('<HHQ', status | (0x10 if count is not None else 0), 0xC1, count or 0)


def error(exc, server):
    body = struct.pack('<iBB', exc.number, 1, exc.severity) + us_varchar(exc.message) + b_varchar(server) + b_varchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body


def column_type(values):
    value = next((v for v in values if v is not None), '')
    if isinstance(value, datetime.datetime):
        return 'datetime', b'\x6f\x08'
    if isinstance(value, int):
        big = isinstance(value, Int8) or any(isinstance(v, int) and not -2**31 <= v < 2**31 for v in values)
        return ('bigint', b'\x26\x08') if big else ('int', b'\x26\x04')
    if isinstance(value, bytes):
        return 'binary', b'\xa5\xff\xff'
    return 'text', b'\xe7\xff\xff' + COLLATION


def encode_value(kind, value):
    if value is None:
        return b'\xff' * 8 if kind in ('text', 'binary') else b'\x00'
    if kind == 'datetime':
        delta = value - datetime.datetime(1900, 1, 1)
        ticks = round((delta.seconds + delta.microseconds / 1e6) * 300)
        return b'\x08' + struct.pack('<iI', delta.days, ticks)
    if kind in ('int', 'bigint'):
        return (b'\x04' + struct.pack('<i', value)) if kind == 'int' else (b'\x08' + struct.pack('<q', value))
    data = value if kind == 'binary' else str(value).encode('utf-16-le')
    return struct.pack('<Q', len(data)) + ((struct.pack('<I', len(data)) + data) if data else b'') + b'\x00\x00\x00\x00'


def result_set(columns, rows):
    kinds = [column_type([r[i] for r in rows]) for i in range(len(columns))]
    out = b'\x81' + struct.pack('<H', len(columns))
    for name, (kind, info) in zip(columns, kinds):
        out += struct.pack('<IH', 0, 0x0001) + info + b_varchar(name or '')
    for row in rows:
        out += b'\xd1' + b''.join(encode_value(kind, v) for (kind, _), v in zip(kinds, row))
    return out


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def text(self, chars):
        return self.take(chars * 2).decode('utf-16-le')

    def plp(self):
        total = self.unpack('<Q')
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        data = b''
        while True:
            size = self.unpack('<I')
            if not size:
                return data
            data += self.take(size)

    def param(self):
        """Reads one RPC parameter: name, status, TYPE_INFO and value."""
        name = self.text(self.unpack('<B'))
        self.take(1)
        kind = self.unpack('<B')
        if kind in (0x26, 0x6f):
            self.take(1)
            size = self.unpack('<B')
            raw = self.take(size)
            if not size:
                return name, None
            if kind == 0x26:
                return name, int.from_bytes(raw, 'little', signed=True)
            days, ticks = struct.unpack('<iI', raw)
            return name, (datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, seconds=ticks / 300)).strftime('%Y-%m-%d %H:%M:%S.%f')[:-3]
        if kind == 0x2a:
            scale, size = self.unpack('<B'), self.unpack('<B')
            if not size:
                return name, None
            raw = self.take(size)
            time, date = int.from_bytes(raw[:-3], 'little'), int.from_bytes(raw[-3:], 'little')
            value = datetime.datetime(1, 1, 1) + datetime.timedelta(days=date, microseconds=time * 10 ** (6 - scale) if scale <= 6 else time // 10 ** (scale - 6))
            return name, value.strftime('%Y-%m-%d %H:%M:%S.%f')[:-3]
        if kind in (0xe7, 0xa5):
            size = self.unpack('<H')
            if kind == 0xe7:
                self.take(5)
            if size == 0xFFFF:
                raw = self.plp()
            else:
                length = self.unpack('<H')
                raw = None if length == 0xFFFF else self.take(length)
            return name, raw.decode('utf-16-le') if raw is not None and kind == 0xe7 else raw
        raise SqlError(8016, f'The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter "{name}": type 0x{kind:02x} is not supported.')


# ---------------------------------------------------------------- connections

class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        data, kind, status = b'', None, 0
        while True:
            header = self.recv_exact(8)
            if header is None:
                return None, None, None
            kind, status = header[0], status | header[1]
            data += self.recv_exact(struct.unpack('>H', header[2:4])[0] - 8)
            if header[1] & 0x01:
                return kind, status, data

    def recv_exact(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send(self, payload, kind=4):
        size = 4096 - 8
        for i in range(0, max(len(payload), 1), size):
            part = payload[i:i + size]
            last = i + size >= len(payload)
            self.request.sendall(struct.pack('>BBHHBB', kind, 1 if last else 0, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        server, session = self.server.state, None
        while True:
            kind, status, data = self.receive()
            if kind is None:
                break
            try:
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    session = self.login(data)
                    if session is None:
                        break
                elif session is None:
                    break
                else:
                    if status & 0x08:
                        session.reset()
                    self.send(self.request_tokens(session, kind, data))
            except SqlError as exc:
                self.send(error(exc, server.instance) + done(0xfd, 0x02))
        if session and session.con:
            session.con.close()

    def prelogin(self):
        options = [(0, bytes(VERSION[:2]) + struct.pack('>HH', VERSION[2], 0)), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
        offset, head, body = 5 * len(options) + 1, b'', b''
        for token, value in options:
            head += struct.pack('>BHH', token, offset + len(body), len(value))
            body += value
        return head + b'\xff' + body

    def login(self, data):
        server = self.server.state
        r = lambda at: struct.unpack('<HH', data[at:at + 4])
        def field(at, password=False):
            offset, chars = r(at)
            raw = data[offset:offset + chars * 2]
            if password:
                raw = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in raw)
            return raw.decode('utf-16-le')
        user, password, database = field(40), field(44, True), field(68) or 'master'
        entry = server.logins.get(user)
        try:
            if entry is None or entry['password'] != password:
                raise SqlError(18456, f"Login failed for user '{user}'.", 14)
            if not server.find_db(database):
                raise SqlError(4060, f'Cannot open database "{database}" requested by the login. The login failed.', 11)
            session = Session(server, user, database)
        except SqlError as exc:
            self.send(error(exc, server.instance) + done(0xfd, 0x02))
            return None
        prog = b_varchar('Microsoft SQL Server')
        ack = b'\x01' + struct.pack('>I', 0x74000004) + prog + bytes([VERSION[0], VERSION[1], VERSION[2] >> 8, VERSION[2] & 0xFF])
        self.send(envchange(1, b_varchar(session.database), b_varchar('master')) + envchange(7, b'\x05' + COLLATION, b'\x00')
                  + envchange(2, b_varchar('us_english'), b_varchar('')) + envchange(4, b_varchar('4096'), b_varchar('4096'))
                  + b'\xad' + struct.pack('<H', len(ack)) + ack + done(0xfd, 0))
        return session

    def request_tokens(self, session, kind, data):
        con = session.con
        pos = struct.unpack('<I', data[:4])[0] if kind in (0x01, 0x03, 0x0e) else 0
        if kind == 0x0e:
            reader = Reader(data, pos)
            request = reader.unpack('<H')
            if request == 5:
                con.execute('BEGIN')
                return envchange(8, b'\x08' + struct.pack('<Q', 1), b'\x00') + done(0xfd, 0)
            if request in (7, 8):
                con.in_transaction and con.execute('COMMIT' if request == 7 else 'ROLLBACK')
                return envchange(9 if request == 7 else 10, b'\x00', b'\x08' + struct.pack('<Q', 1)) + done(0xfd, 0)
            raise SqlError(3933, 'The transaction manager request is not supported.')
        if kind == 0x06:
            return done(0xfd, 0x20)
        if kind == 0x01:
            return self.tokens(session, data[pos:].decode('utf-16-le'), {}, 0xfd, False)
        reader = Reader(data, pos)
        size = reader.unpack('<H')
        name = 'sp_executesql' if size == 0xFFFF and reader.unpack('<H') == 10 else reader.text(size) if size != 0xFFFF else None
        reader.take(2)
        params = []
        while reader.pos < len(data):
            params.append(reader.param())
        if name and name.lower() == 'sp_executesql':
            values = {n[1:].lower(): v for n, v in params[2:]}
            return self.tokens(session, params[0][1], values, 0xff, True)
        results = []
        try:
            session.call(name.split('.')[-1].strip('[]'), [v for n, v in params if not n], {n[1:].lower(): v for n, v in params if n}, results)
        except SqlError as exc:
            return self.encode(results, 0xff) + error(exc, session.server.instance) + b'\x79' + struct.pack('<i', 1) + done(0xfe, 0x02)
        return self.encode(results, 0xff) + b'\x79' + struct.pack('<i', 0) + done(0xfe, 0)

    def tokens(self, session, sql, params, done_token, rpc):
        results, failure = [], b''
        try:
            results = session.run(sql, params)
        except SqlError as exc:
            failure = error(exc, session.server.instance)
        out = self.encode(results, done_token) + failure
        return out + (b'\x79' + struct.pack('<i', 0) + done(0xfe, 0x02 if failure else 0) if rpc else done(0xfd, 0x02 if failure else 0))

    @staticmethod
    def encode(results, done_token):
        out = b''
        for columns, rows, count in results:
            if columns:
                out += result_set(columns, rows) + done(done_token, 0x01, len(rows))
            else:
                out += done(done_token, 0x01, count)
        return out


class TcpServer(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = True
    allow_reuse_address = True


class Tcp6Server(TcpServer):
    address_family = socket.AF_INET6


def browser(server, family, address):
    """SQL Server Browser: answers CLNT_UCAST_INST for the instance with its TCP port."""
    sock = socket.socket(family, socket.SOCK_DGRAM)
    sock.bind((address, 1434))
    while True:
        data, peer = sock.recvfrom(1024)
        if data[:1] in (b'\x03', b'\x04') and data[1:].rstrip(b'\x00').decode('ascii', 'replace').upper() in ('', server.instance.upper()):
            text = f'ServerName;{socket.gethostname()};InstanceName;{server.instance};IsClustered;No;Version;%d.%d.%d.0;tcp;{server.port};;' % VERSION
            sock.sendto(b'\x05' + struct.pack('<H', len(text)) + text.encode('ascii'), peer)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--data', required=True)
    parser.add_argument('--sa-password', required=True)
    parser.add_argument('--instance', default='SQLTIMECARD')
    parser.add_argument('--port', type=int, default=14330)
    args = parser.parse_args()
    state = Server(args.data, args.sa_password, args.instance, args.port)
    servers = []
    for cls, family, address in ((TcpServer, socket.AF_INET, '127.0.0.1'), (Tcp6Server, socket.AF_INET6, '::1')):
        try:
            tcp = cls((address, args.port), Handler)
        except OSError:
            continue
        tcp.state = state
        servers.append(tcp)
        threading.Thread(target=tcp.serve_forever, daemon=True).start()
        threading.Thread(target=browser, args=(state, family, address), daemon=True).start()
    print(f'sqlserver stand-in: instance {args.instance} on port {args.port}, data in {args.data}', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main()
