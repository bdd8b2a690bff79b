#!/usr/bin/env python3
"""Stand-in for the shop's SQL Server: the plainest TDS 7.4 server on 127.0.0.1:1433 that
System.Data.SqlClient logs into (any login, no encryption). It answers the one call the program
makes, the stored procedure spGetInvoiceCash @IslemNo, with that sale's rows from sales.csv
beside it: the file's first column is the sale number, the other columns are returned."""
import csv, os, socketserver, struct

SALES = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'sales.csv')
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def nvarchar(text):
    data = text.encode('utf-16-le')
    return struct.pack('<H', len(data)) + data


def done(status=0, rows=0):
    return struct.pack('<BHHQ', 0xFD, status, 0, rows)


def prelogin():
    # VERSION and ENCRYPTION (2: not supported), so the login comes in clear
    return struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([16, 0, 0, 0, 0, 0, 2])


def login():
    collation = bytes([7, 5]) + COLLATION + b'\0'
    ack = b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('tds_server') + bytes([16, 0, 0, 0])
    return struct.pack('<BH', 0xE3, len(collation)) + collation + struct.pack('<BH', 0xAD, len(ack)) + ack + done()


def get_invoice_cash(request):
    pos = struct.unpack_from('<I', request)[0]  # past ALL_HEADERS
    pos += 2 + 2 * struct.unpack_from('<H', request, pos)[0] + 2  # procedure name, option flags
    pos += 1 + 2 * request[pos] + 1  # @IslemNo, status
    pos += 1 + 2 + 5  # NVARCHAR, max length, collation
    number = request[pos + 2:pos + 2 + struct.unpack_from('<H', request, pos)[0]].decode('utf-16-le')
    with open(SALES, newline='', encoding='utf-8') as file:
        reader = csv.reader(file)
        _, *columns = next(reader)
        rows = [values for sale, *values in reader if sale == number]
    meta = b''.join(struct.pack('<IHBH', 0, 1, 0xE7, 400) + COLLATION + b_varchar(name) for name in columns)
    data = b''.join(b'\xD1' + b''.join(nvarchar(value) for value in row) for row in rows)
    return struct.pack('<BH', 0x81, len(columns)) + meta + data + done(0x10, len(rows))


class Session(socketserver.BaseRequestHandler):
    def read(self, size):
        data = b''
        while len(data) < size:
            part = self.request.recv(size - len(data))
            if not part:
                raise EOFError
            data += part
        return data

    def send(self, payload):
        for start in range(0, len(payload), 4000):
            part = payload[start:start + 4000]
            last = start + 4000 >= len(payload)
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        message = b''
        try:
            while True:
                kind, status, length = struct.unpack('>BBH4x', self.read(8))
                message += self.read(length - 8)
                if status & 1:
                    answers = {0x12: prelogin, 0x10: login}
                    self.send(get_invoice_cash(message) if kind == 3 else answers.get(kind, done)())
                    message = b''
        except EOFError:
            pass


if __name__ == '__main__':
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    with socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Session) as server:
        server.serve_forever()
