/*
 * SqlServerStandIn: a small local stand-in for SQL Server, for the tests and the example of the
 * SQL Server data layers (DAL_SQLServer, Classes), since no SQL Server runs here.
 * It listens on 127.0.0.1:<port> (first argument) and speaks the part of the TDS protocol that
 * System.Data.SqlClient sends: PRELOGIN without encryption, LOGIN7 (any login; the database it
 * names, else master), SQL batches, RPC (sp_executesql with typed parameters, stored procedures
 * by name with output parameters), transaction-manager begin/commit/rollback and the reset flag
 * of pooled connections. The statements run on SQLite (Microsoft.Data.Sqlite), one SQLite file
 * per database; the list of databases lives in <data folder>/databases.tsv (second argument,
 * default ./SqlServerStandIn-data). Engine.cs holds the thin T-SQL shims.
 * Usage: dotnet SqlServerStandIn.dll <port> [data folder]
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Main opens the catalog, then accepts loopback connections forever, giving each its own
    /// background thread, Session and Engine. A Session reads each message across its packets,
    /// answers PRELOGIN directly, turns the other requests into tokens through a TokenWriter, and
    /// sends the reply split into packets of at most 4096 bytes.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServerStandIn <port> [data folder]");
                return 2;
            }
            Catalog.Open(Path.GetFullPath(args.Length > 1 ? args[1] : "SqlServerStandIn-data"));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SqlServerStandIn listening on 127.0.0.1:" + port + ", data in " + Catalog.DataFolder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection: reads TDS messages, answers them.</summary>
    public class Session
    {
        /// <summary>
        /// The packet size is fixed. The size the client asks for at login is ignored, and the
        /// login reply reports 4096 as both the old and the new value, whereas SQL Server uses the
        /// negotiated size.
        /// </summary>
        const int PacketSize = 4096;
        static long _lastTransaction;
        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly Engine _engine = new Engine();
        string _loginDatabase = "master";
        long _transaction;

        public Session(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] message = ReadMessage(out byte type, out byte status);
                    if (message == null) break;
                    if ((status & 0x18) != 0) ResetConnection();
                    var w = new TokenWriter();
                    switch (type)
                    {
                        case 0x12: SendPreLogin(); continue;
                        case 0x10: Login(message, w); break;
                        case 0x01: _engine.RunBatch(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), w); break;
                        case 0x03: _engine.RunRpc(new Reader(message, HeadersLength(message)), w); break;
                        case 0x0E: TransactionRequest(new Reader(message, HeadersLength(message)), w); break;
                        default: throw new InvalidDataException("unsupported packet type " + type);
                    }
                    Send(0x04, w.ToArray());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SqlServerStandIn session ended: " + ex);
            }
            finally
            {
                _engine.Close();
                _client.Close();
            }
        }

        static int HeadersLength(byte[] m) => m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0;

        byte[] ReadMessage(out byte type, out byte status)
        {
            type = 0; status = 0;
            var body = new MemoryStream();
            bool first = true;
            while (true)
            {
                byte[] header = ReadExact(8);
                if (header == null) return null;
                if (first) { type = header[0]; status = header[1]; first = false; }
                int length = (header[2] << 8) | header[3];
                byte[] data = ReadExact(length - 8);
                if (data == null) return null;
                body.Write(data);
                if ((header[1] & 0x01) != 0) return body.ToArray();
            }
        }

        byte[] ReadExact(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n <= 0) return null;
                read += n;
            }
            return buffer;
        }

        void Send(byte type, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int chunk = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + chunk >= payload.Length;
                int length = chunk + 8;
                byte[] header = { type, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 };
                _stream.Write(header);
                _stream.Write(payload, offset, chunk);
                offset += chunk;
            } while (offset < payload.Length);
        }

        /// <summary>PRELOGIN answer: version, no encryption, instance ok, no MARS.</summary>
        void SendPreLogin()
        {
            // Encryption is always answered as not supported and MARS as off, whatever the client
            // requests, whereas SQL Server can offer or require encryption.
            byte[][] options = { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            var ms = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                ms.WriteByte(tokens[i]);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte(0); ms.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] o in options) ms.Write(o);
            Send(0x04, ms.ToArray());
        }

        void Login(byte[] m, TokenWriter w)
        {
            // Only the database name is read from LOGIN7. The user name and password are never
            // checked, unlike SQL Server, which rejects bad credentials.
            int ibDatabase = BitConverter.ToUInt16(m, 68), cchDatabase = BitConverter.ToUInt16(m, 70);
            string database = cchDatabase > 0 ? Encoding.Unicode.GetString(m, ibDatabase, cchDatabase * 2) : "master";
            string error = _engine.Use(database);
            if (error != null)
            {
                w.Error("Cannot open database \"" + database + "\" requested by the login. " + error, 11);
                w.Done(0xFD, 0x02, 0, 0);
                return;
            }
            _loginDatabase = database;
            w.EnvChange(1, database, "master");
            w.EnvChangeBytes(7, TokenWriter.Collation, new byte[0]);
            w.LoginAck();
            w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            w.Done(0xFD, 0, 0, 0);
        }

        void ResetConnection()
        {
            if (_transaction != 0) { _engine.EndTransaction(false); _transaction = 0; }
            // A reset here only rolls back an open transaction and reopens the login database. SQL
            // Server's reset also clears other session state, such as SET options and temporary
            // tables.
            _engine.Use(_loginDatabase); // reopened, so a database dropped and created anew is seen
        }

        /// <summary>Transaction-manager request: 5 begin, 7 commit, 8 rollback.</summary>
        void TransactionRequest(Reader r, TokenWriter w)
        {
            int request = r.U16();
            try
            {
                if (request == 5)
                {
                    _engine.BeginTransaction();
                    _transaction = Interlocked.Increment(ref _lastTransaction);
                    w.EnvChangeBytes(8, BitConverter.GetBytes(_transaction), new byte[0]);
                }
                else if (request == 7 || request == 8)
                {
                    _engine.EndTransaction(request == 7);
                    w.EnvChangeBytes((byte)(request == 7 ? 9 : 10), new byte[0], BitConverter.GetBytes(_transaction));
                    _transaction = 0;
                }
                else throw new NotSupportedException("transaction request " + request + " is not served");
                w.Done(0xFD, 0, 0, 0);
            }
            catch (Exception ex)
            {
                w.Error(ex.Message, 16);
                w.Done(0xFD, 0x02, 0, 0);
            }
        }
    }

    /// <summary>Reads the little-endian values of a request payload.</summary>
    public class Reader
    {
        readonly byte[] _b;
        public int Pos;
        public Reader(byte[] b, int pos) { _b = b; Pos = pos; }
        public bool AtEnd => Pos >= _b.Length;
        public byte Peek() => _b[Pos];
        public byte U8() => _b[Pos++];
        public int U16() { int v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
        public int I32() { int v = BitConverter.ToInt32(_b, Pos); Pos += 4; return v; }
        public long I64() { long v = BitConverter.ToInt64(_b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { byte[] v = new byte[n]; Array.Copy(_b, Pos, v, 0, n); Pos += n; return v; }
        public string Unicode(int chars) { string s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
    }

    /// <summary>Builds the token stream of one response.</summary>
    public class TokenWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly MemoryStream _ms = new MemoryStream();
        public byte[] ToArray() => _ms.ToArray();
        public void U8(int v) => _ms.WriteByte((byte)v);
        public void U16(int v) { U8(v); U8(v >> 8); }
        public void I32(int v) => _ms.Write(BitConverter.GetBytes(v));
        public void I64(long v) => _ms.Write(BitConverter.GetBytes(v));
        public void Raw(byte[] b) => _ms.Write(b);
        public void BVarChar(string s) { s ??= ""; if (s.Length > 255) s = s.Substring(0, 255); U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s ??= ""; U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

        public void Done(byte token, int status, int curCmd, long count)
        {
            U8(token); U16(status); U16(curCmd); I64(count);
        }

        public void Error(string message, int severity)
        {
            var t = new TokenWriter();
            t.I32(50000); t.U8(1); t.U8(severity); t.UsVarChar(message); t.BVarChar("SqlServerStandIn"); t.BVarChar(""); t.I32(1);
            byte[] body = t.ToArray();
            U8(0xAA); U16(body.Length); Raw(body);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            var t = new TokenWriter();
            t.U8(type); t.BVarChar(newValue); t.BVarChar(oldValue);
            byte[] body = t.ToArray();
            U8(0xE3); U16(body.Length); Raw(body);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            U8(0xE3); U16(3 + newValue.Length + oldValue.Length); U8(type);
            U8(newValue.Length); Raw(newValue); U8(oldValue.Length); Raw(oldValue);
        }

        public void LoginAck()
        {
            var t = new TokenWriter();
            t.U8(1); t.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 }); t.BVarChar("SqlServerStandIn"); t.Raw(new byte[] { 16, 0, 0x03, 0xE8 });
            byte[] body = t.ToArray();
            U8(0xAD); U16(body.Length); Raw(body);
        }
    }
}
