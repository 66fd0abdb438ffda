#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server: speaks enough TDS 7.4 for System.Data.SqlClient
and hands the SQL to SQLite. It is no SQL Server and translates no T-SQL; SQLite does the work.

Start: python3 stubs/sqlserver.py DATA_FOLDER   (port 1433 of this machine; one SQLite
file per database name in DATA_FOLDER; CREATE PROC bodies are kept in table _procs).
"""
import datetime, os, re, socketserver, sqlite3, struct, sys

COLLATION = b'\x09\x04\xd0\x00\x34'
MORE, ERROR, COUNT, ATTN = 0x01, 0x02, 0x10, 0x20
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
PROC = re.compile(r'\s*create\s+proc(?:edure)?\s+(\S+)(.*?)\bas\b(.*)', re.I | re.S)
RETURN = re.compile(r'\s*return\b(.*)', re.I | re.S)


def bvarchar(s):
	return bytes([len(s)]) + s.encode('utf-16-le')


def token(kind, body):
	return bytes([kind]) + struct.pack('<H', len(body)) + body


def envchange(kind, new, old):
	return token(0xE3, bytes([kind]) + new + old)


def done(kind, status, curcmd=0, count=0):
	return struct.pack('<BHHQ', kind, status, curcmd, count)


def error(message):
	text = struct.pack('<H', len(message)) + message.encode('utf-16-le')
	return token(0xAA, struct.pack('<iBB', 50000, 1, 16) + text + bvarchar('sqlserver.py') + bvarchar('') + struct.pack('<i', 1))


def plp(data):
	return struct.pack('<Q', len(data)) + (struct.pack('<I', len(data)) + data if data else b'') + struct.pack('<I', 0)


def resultset(names, rows):
	"""COLMETADATA and ROW tokens; a column's type follows its values."""
	meta, kinds = struct.pack('<BH', 0x81, len(names)), []
	for i, name in enumerate(names):
		values = [row[i] for row in rows if row[i] is not None]
		types = {type(v) for v in values}
		if values and types <= {int}:
			kind = 'i' if all(-2**31 <= v < 2**31 for v in values) else 'q'
			info = b'\x26' + bytes([struct.calcsize(kind)])
		elif values and types <= {int, float}:
			kind, info = 'd', b'\x6d\x08'
		elif values and types == {bytes}:
			kind, info = 'b', b'\xa5\xff\xff'
		else:
			kind, info = 's', b'\xe7\xff\xff' + COLLATION
		kinds.append(kind)
		meta += struct.pack('<IH', 0, 1) + info + bvarchar(name)
	out = meta
	for row in rows:
		out += b'\xd1'
		for kind, v in zip(kinds, row):
			if v is None:
				out += b'\xff' * 8 if kind in 'sb' else b'\x00'
			elif kind in 'iqd':
				out += bytes([struct.calcsize(kind)]) + struct.pack('<' + kind, v)
			else:
				out += plp(v if kind == 'b' else str(v).encode('utf-16-le'))
	return out


def statements(sql):
	"""Splits a batch into its statements; a CREATE PROC is the whole batch."""
	if PROC.match(sql):
		return [sql]
	out, current = [], ''
	for part in sql.split(';'):
		current += part + ';'
		if sqlite3.complete_statement(current):
			out.append(current)
			current = ''
	return [s for s in out + [current] if s.strip(' \t\r\n;')]


def parameters(data, pos):
	"""RPC parameters as (name without @, value)."""
	out = []
	while pos < len(data):
		n = data[pos]
		name = data[pos + 1:pos + 1 + 2 * n].decode('utf-16-le').lstrip('@')
		kind = data[pos + 2 + 2 * n]
		pos += 3 + 2 * n
		if kind in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):
			size = struct.unpack_from('<H', data, pos)[0]
			pos += 2 if kind in (0xA5, 0xAD) else 7
			if size == 0xFFFF:
				total, raw = struct.unpack_from('<Q', data, pos)[0], b''
				pos += 8
				while total != 2**64 - 1:
					length = struct.unpack_from('<I', data, pos)[0]
					raw += data[pos + 4:pos + 4 + length]
					pos += 4 + length
					if length == 0:
						break
			else:
				total = struct.unpack_from('<H', data, pos)[0]
				raw = data[pos + 2:pos + 2 + total]
				pos += 2 + (0 if total == 0xFFFF else total)
			value = None if total in (0xFFFF, 2**64 - 1) else raw if kind in (0xA5, 0xAD) else raw.decode('utf-16-le' if kind in (0xE7, 0xEF) else 'latin-1')
		else:
			scale = data[pos + 2] if kind in (0x6A, 0x6C) else 0
			pos += 3 if kind in (0x6A, 0x6C) else 1
			length = data[pos]
			raw = data[pos + 1:pos + 1 + length]
			pos += 1 + length
			if length == 0:
				value = None
			elif kind in (0x26, 0x68):
				value = int.from_bytes(raw, 'little', signed=length > 1)
			elif kind == 0x6D:
				value = struct.unpack('<f' if length == 4 else '<d', raw)[0]
			elif kind in (0x6A, 0x6C):
				value = int.from_bytes(raw[1:], 'little') * (1 if raw[0] else -1) / 10 ** scale
			elif kind == 0x6F:
				days, ticks = struct.unpack('<iI' if length == 8 else '<HH', raw)
				ticks = ticks / 300 if length == 8 else ticks * 60
				value = str(datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, seconds=ticks))
			else:
				raise ValueError('parameter type 0x%02x' % kind)
		out.append((name, value))
	return out


class Session(socketserver.StreamRequestHandler):
	size = 4096

	def read(self):
		kind, data = None, b''
		while True:
			header = self.rfile.read(8)
			if len(header) < 8:
				return None, None
			kind, status, length = struct.unpack('>BBH', header[:4])
			data += self.rfile.read(length - 8)
			if status & 1:
				return kind, data

	def send(self, data, kind=4):
		step = self.size - 8
		for number, i in enumerate(range(0, max(len(data), 1), step)):
			chunk = data[i:i + step]
			last = i + step >= len(data)
			self.wfile.write(struct.pack('>BBHHBB', kind, last, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)
		self.wfile.flush()

	def handle(self):
		while True:
			kind, data = self.read()
			if kind is None:
				return
			if kind == 18:
				self.send(self.prelogin())
			elif kind == 16:
				self.send(self.login(data))
			elif kind == 6:
				self.send(done(DONE, ATTN))
			else:
				body = data[struct.unpack_from('<I', data)[0]:]
				self.send({1: self.batch, 3: self.rpc, 14: self.transaction}[kind](body))

	def prelogin(self):
		options = [(0, bytes([16, 0, 0, 0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (4, b'\x00')]
		head, tail = b'', b''
		offset = 5 * len(options) + 1
		for number, value in options:
			head += struct.pack('>BHH', number, offset + len(tail), len(value))
			tail += value
		return head + b'\xff' + tail

	def login(self, data):
		self.size = struct.unpack_from('<I', data, 8)[0]
		start, length = struct.unpack_from('<HH', data, 68)
		name = data[start:start + 2 * length].decode('utf-16-le') or 'master'
		self.db = sqlite3.connect(os.path.join(sys.argv[1], name + '.db'), isolation_level=None)
		self.db.execute('create table if not exists _procs(name text primary key, body text)')
		ack = b'\x01\x74\x00\x00\x04' + bvarchar('sqlserver.py') + bytes([16, 0, 0, 0])
		return (envchange(1, bvarchar(name), bvarchar('master')) + envchange(7, b'\x05' + COLLATION, b'\x00')
			+ token(0xAD, ack) + envchange(4, bvarchar(str(self.size)), bvarchar('4096')) + done(DONE, 0))

	def run(self, sql, args, kind):
		"""Runs the statements in order: (tokens, return status, failed)."""
		out = b''
		try:
			for statement in statements(sql):
				found = RETURN.match(statement)
				if found:
					value = found.group(1).strip(' \t\r\n;')
					return out, int(self.db.execute('select ' + value, args).fetchone()[0]) if value else 0, False
				found = PROC.match(statement)
				if found:
					name = found.group(1).split('.')[-1].strip('[]').lower()
					self.db.execute('insert or replace into _procs values(?,?)', (name, found.group(3)))
					out += done(kind, MORE)
					continue
				cursor = self.db.execute(statement, args)
				if cursor.description:
					rows = cursor.fetchall()
					out += resultset([d[0] for d in cursor.description], rows) + done(kind, MORE | COUNT, 0xC1, len(rows))
				else:
					out += done(kind, MORE | COUNT, 0xC3, cursor.rowcount) if cursor.rowcount >= 0 else done(kind, MORE)
		except sqlite3.Error as e:
			return out + error(str(e)), 0, True
		return out, 0, False

	def batch(self, body):
		out, status, failed = self.run(body.decode('utf-16-le'), {}, DONE)
		return out + done(DONE, ERROR if failed else 0)

	def rpc(self, body):
		length = struct.unpack_from('<H', body)[0]
		if length == 0xFFFF:
			name, pos = {10: 'sp_executesql'}.get(struct.unpack_from('<H', body, 2)[0], ''), 6
		else:
			name, pos = body[2:2 + 2 * length].decode('utf-16-le'), 4 + 2 * length
		name = name.split('.')[-1].strip('[]').lower()
		args = parameters(body, pos)
		if name == 'sp_executesql':
			found = (args.pop(0)[1],)
		else:
			found = self.db.execute('select body from _procs where name=?', (name,)).fetchone()
		out, status, failed = self.run(found[0], dict(args), DONEINPROC) if found else (error("Could not find stored procedure '%s'." % name), 0, True)
		return out + b'\x79' + struct.pack('<i', status) + done(DONEPROC, ERROR if failed else 0)

	def transaction(self, body):
		request = struct.unpack_from('<H', body)[0]
		descriptor = b'\x08' + struct.pack('<Q', id(self))
		try:
			if request == 5:
				self.db.execute('begin')
				return envchange(8, descriptor, b'\x00') + done(DONE, 0)
			name = body[3:3 + body[2]].decode('utf-16-le') if request in (8, 9) else ''
			if request == 9 or name:
				self.db.execute(('savepoint "%s"' if request == 9 else 'rollback to "%s"') % name)
				return done(DONE, 0)
			if request in (7, 8):
				self.db.execute('commit' if request == 7 else 'rollback')
				return envchange(request + 2, b'\x00', descriptor) + done(DONE, 0)
		except sqlite3.Error as e:
			return error(str(e)) + done(DONE, ERROR)
		return done(DONE, 0)


if __name__ == '__main__':
	os.makedirs(sys.argv[1], exist_ok=True)
	socketserver.ThreadingTCPServer.allow_reuse_address = True
	socketserver.ThreadingTCPServer.daemon_threads = True
	socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Session).serve_forever()
