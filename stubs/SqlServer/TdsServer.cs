// Stand-in for SQL Server, which no machine here runs. It listens on 127.0.0.1, speaks just enough TDS for
// System.Data.SqlClient and Microsoft.Data.SqlClient (see shared/TDS-FACTS.md), accepts any login, and runs each
// statement on one in-memory SQLite database: IF/ELSE with BEGIN/END is evaluated here, and only what SQLite lacks
// is mapped. A schema is an attached database that every session sees. Start: dotnet run --project stubs/SqlServer -- PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public sealed class TdsServer : IDisposable
    {
        private readonly string _database = "file:" + Guid.NewGuid().ToString("N");
        internal readonly HashSet<string> Schemas = new HashSet<string>();
        internal readonly SqliteConnection KeepAlive;
        private readonly TcpListener _listener;

        public TdsServer(int port)
        {
            KeepAlive = Open();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            using (var server = new TdsServer(int.Parse(args[0])))
            {
                Console.WriteLine($"Stand-in SQL Server listening on 127.0.0.1:{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            KeepAlive.Dispose();
        }

        internal SqliteConnection Open()
        {
            var connection = new SqliteConnection($"Data Source={_database}?mode=memory&cache=shared;Pooling=False");
            connection.Open();
            return connection;
        }

        internal void Attach(SqliteConnection db, string schema)
        {
            using (var command = new SqliteCommand($"ATTACH DATABASE '{_database}-{schema}?mode=memory&cache=shared' AS [{schema}]", db))
            {
                command.ExecuteNonQuery();
            }
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => new TdsSession(this).Serve(client));
            }
        }
    }

    internal sealed class TdsSession
    {
        /// <summary>
        /// IF, BEGIN, END and ELSE at the outer level split the batch wherever they stand, so a
        /// CASE ... END or a BEGIN TRANSACTION outside parentheses is cut apart, unlike SQL Server.
        /// </summary>
        private static readonly Regex Keyword = new Regex(@"\G\b(IF|BEGIN|END|ELSE)\b", RegexOptions.IgnoreCase);
        private static readonly Regex CreateSchema = new Regex(@"^EXEC\('CREATE SCHEMA \[(\w+)\]'\)$");
        private readonly TdsServer _server;
        private readonly HashSet<string> _attached = new HashSet<string>();
        private SqliteConnection _db;
        private BinaryWriter _w;
        private List<SqliteParameter> _parameters;
        private byte _done;

        public TdsSession(TdsServer server)
        {
            _server = server;
        }

        public void Serve(TcpClient client)
        {
            using (client)
            using (_db = _server.Open())
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte[] body = Receive(stream, out byte type);
                        _w = new BinaryWriter(new MemoryStream());
                        int headers = type == 0x12 || type == 0x10 ? 0 : BitConverter.ToInt32(body, 0);
                        if (type == 0x12)
                        {
                            _w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            // The database named at login is ignored, and each session reports
                            // master, whereas SQL Server switches to the database the login asks
                            // for.
                            Token(0xE3, [1, .. BVarChar("master"), .. BVarChar("master")]);
                            Token(0xE3, [7, 5, 9, 4, 0xD0, 0, 0x34, 0]);
                            Token(0xE3, [4, .. BVarChar("4096"), .. BVarChar("4096")]);
                            Token(0xAD, [1, 0x74, 0, 0, 4, .. BVarChar("SQL Server"), 16, 0, 0, 0]);
                            Done(0xFD, 0, 0);
                        }
                        else if (type == 0x0E)
                        {
                            Transact(BitConverter.ToUInt16(body, headers));
                        }
                        else if (type == 0x01)
                        {
                            Batch(Encoding.Unicode.GetString(body, headers, body.Length - headers), new List<SqliteParameter>(), false);
                        }
                        else
                        {
                            // The procedure id is skipped, so every RPC runs as sp_executesql: the
                            // first parameter is the SQL, the declarations in the second are
                            // dropped, and the rest bind by name.
                            var r = new BinaryReader(new MemoryStream(body, headers + 6, body.Length - headers - 6));
                            var values = new List<SqliteParameter>();
                            while (r.BaseStream.Position < r.BaseStream.Length)
                            {
                                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                                // The status flags are skipped, so output parameters are bound as
                                // input and nothing is sent back, unlike SQL Server.
                                r.ReadByte();
                                values.Add(new SqliteParameter(name, ReadValue(r)));
                            }
                            Batch((string)values[0].Value, values.GetRange(2, values.Count - 2), true);
                        }
                        Send(stream, ((MemoryStream)_w.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] Receive(Stream stream, out byte type)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                body.Write(data);
            }
            while ((header[1] & 1) == 0);
            return body.ToArray();
        }

        private static void Send(Stream stream, byte[] data)
        {
            for (int offset = 0; ; offset += 4088)
            {
                int length = Math.Min(4088, data.Length - offset);
                bool last = offset + length >= data.Length;
                // Each packet carries session id 0 and packet number 1, whereas SQL Server numbers
                // its packets in sequence.
                stream.Write([4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0]);
                stream.Write(data, offset, length);
                if (last)
                {
                    return;
                }
            }
        }

        private void Transact(ushort request)
        {
            // Any request other than begin or commit rolls back, a savepoint request too, whereas
            // SQL Server handles each kind on its own.
            using (var command = new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", _db))
            {
                command.ExecuteNonQuery();
            }
            // The descriptor is always 1, whereas SQL Server gives each transaction its own.
            byte[] id = BitConverter.GetBytes(1L);
            Token(0xE3, request == 5 ? [8, 8, .. id, 0] : [(byte)(request == 7 ? 9 : 10), 0, 8, .. id]);
            Done(0xFD, 0, 0);
        }

        private void Batch(string sql, List<SqliteParameter> parameters, bool rpc)
        {
            _parameters = parameters;
            _done = rpc ? (byte)0xFF : (byte)0xFD;
            ushort status = 0;
            try
            {
                lock (_server.Schemas)
                {
                    foreach (string schema in _server.Schemas)
                    {
                        if (_attached.Add(schema))
                        {
                            _server.Attach(_db, schema);
                        }
                    }
                }
                Block(Split(sql), 0, true);
            }
            catch (Exception e) when (e is SqliteException || e is InvalidOperationException)
            {
                // Every failure becomes one error with a fixed number and severity and SQLite's
                // message, not SQL Server's number and wording.
                Token(0xAA, [.. BitConverter.GetBytes(50000), 1, 16, .. BitConverter.GetBytes((ushort)e.Message.Length), .. Encoding.Unicode.GetBytes(e.Message), 0, 0, 1, 0, 0, 0]);
                status = 2;
            }
            if (rpc)
            {
                _w.Write((byte)0x79);
                _w.Write(0);
            }
            Done(rpc ? (byte)0xFE : (byte)0xFD, status, 0);
        }

        private int Block(List<string> parts, int i, bool run)
        {
            while (i < parts.Count && parts[i] != "END")
            {
                if (parts[i] == "IF")
                {
                    bool condition = false;
                    if (run)
                    {
                        using (SqliteCommand command = Command("SELECT " + parts[i + 1]))
                        {
                            condition = Convert.ToInt64(command.ExecuteScalar()) != 0;
                        }
                    }
                    // Only IF condition BEGIN ... END is handled: the body is taken to start three
                    // parts on, after the condition and BEGIN, so a bare single-statement IF,
                    // valid in SQL Server, is not.
                    i = Block(parts, i + 3, condition) + 1;
                    if (i < parts.Count && parts[i] == "ELSE")
                    {
                        i = Block(parts, i + 2, run && !condition) + 1;
                    }
                    continue;
                }
                if (run)
                {
                    Execute(parts[i]);
                }
                i++;
            }
            return i;
        }

        private void Execute(string statement)
        {
            Match schema = CreateSchema.Match(statement);
            if (schema.Success)
            {
                string name = schema.Groups[1].Value;
                lock (_server.Schemas)
                {
                    _server.Attach(_server.KeepAlive, name);
                    _server.Attach(_db, name);
                    _server.Schemas.Add(name);
                    _attached.Add(name);
                }
                Done(_done, 1, 0);
                return;
            }
            using (SqliteCommand command = Command(statement))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                long rows = reader.RecordsAffected;
                if (reader.FieldCount > 0)
                {
                    rows = WriteRows(reader);
                }
                Done(_done, rows < 0 ? (ushort)1 : (ushort)0x11, rows);
            }
        }

        private SqliteCommand Command(string sql)
        {
            var command = new SqliteCommand(Translate(sql), _db);
            command.Parameters.AddRange(_parameters);
            return command;
        }

        private void Token(byte token, byte[] data)
        {
            _w.Write(token);
            _w.Write((ushort)data.Length);
            _w.Write(data);
        }

        private static byte[] BVarChar(string text)
        {
            return [(byte)text.Length, .. Encoding.Unicode.GetBytes(text)];
        }

        private void Done(byte token, ushort status, long rows)
        {
            _w.Write(token);
            _w.Write(status);
            _w.Write((ushort)0);
            _w.Write(rows);
        }

        private static string Translate(string sql)
        {
            // Inline NONCLUSTERED indexes are removed, so no such index is built, unlike in SQL
            // Server.
            sql = Regex.Replace(sql, @",\s*INDEX \[\w+\] NONCLUSTERED \([^)]*\)", string.Empty);
            // As in SQL Server, a constraint's name must be unique in its schema; SQLite holds that for index names.
            sql = Regex.Replace(sql, @"^CREATE TABLE \[(\w+)\]\.\[(\w+)\]\((.*),\s*CONSTRAINT \[(\w+)\] UNIQUE (\([^)]*\))\s*\)$", "CREATE TABLE [$1].[$2]($3);CREATE UNIQUE INDEX [$1].[$4] ON [$2]$5", RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"OBJECT_ID\(N'\[(\w+)\]\.\[(\w+)\]',N'U'\)", "(SELECT 1 FROM [$1].sqlite_master WHERE [name]='$2')");
            sql = Regex.Replace(sql, @"SELECT \[(\w+)\]=(\w+)", "SELECT $2 AS [$1]");
            // GETDATE() becomes CURRENT_TIMESTAMP, which SQLite gives in UTC to the second rather
            // than as the server's local time. SQLite enforces no declared length, so over-long
            // text is stored where SQL Server refuses it.
            return sql.Replace("(MAX)", string.Empty).Replace("GETDATE()", "CURRENT_TIMESTAMP").Replace("WITH (readpast)", string.Empty).Replace("sys.schemas", "pragma_database_list");
        }

        private static List<string> Split(string sql)
        {
            var parts = new List<string>();
            for (int i = 0, start = 0, depth = 0; i <= sql.Length; i++)
            {
                char c = i < sql.Length ? sql[i] : ';';
                Match keyword = null;
                if (c == '\'' || c == '[')
                {
                    int end = sql.IndexOf(c == '[' ? ']' : '\'', i + 1);
                    i = end < 0 ? sql.Length - 1 : end;
                }
                else if (c == '(' || c == ')')
                {
                    depth += c == '(' ? 1 : -1;
                }
                else if (depth == 0 && (c == ';' || (keyword = Keyword.Match(sql, i)).Success))
                {
                    string statement = sql.Substring(start, i - start).Trim();
                    if (statement.Length > 0)
                    {
                        parts.Add(statement);
                    }
                    if (keyword != null)
                    {
                        parts.Add(keyword.Value.ToUpperInvariant());
                        i += keyword.Length - 1;
                    }
                    start = i + 1;
                }
            }
            return parts;
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7)
            {
                ushort max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    ushort size = r.ReadUInt16();
                    return size == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(size));
                }
                if (r.ReadUInt64() == ulong.MaxValue)
                {
                    return DBNull.Value;
                }
                var text = new MemoryStream();
                for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                {
                    text.Write(r.ReadBytes((int)chunk));
                }
                return Encoding.Unicode.GetString(text.ToArray());
            }
            r.ReadByte();
            byte[] b = r.ReadBytes(r.ReadByte());
            if (b.Length == 0)
            {
                return DBNull.Value;
            }
            switch (type)
            {
                case 0x26: return b.Length == 4 ? BitConverter.ToInt32(b) : BitConverter.ToInt64(b);
                case 0x6D: return BitConverter.ToDouble(b);
                case 0x24: return new Guid(b);
                case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3);
                default: throw new NotSupportedException($"TDS type 0x{type:X2}");
            }
        }

        private long WriteRows(SqliteDataReader reader)
        {
            var kinds = new char[reader.FieldCount];
            _w.Write((byte)0x81);
            _w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                string type = reader.GetDataTypeName(i).ToLowerInvariant();
                // Types come from the declared names: 'unique' goes out as uniqueidentifier,
                // 'date' as datetime2, exactly int as a 4-byte integer, other int names such as
                // BIGINT as 8-byte integers, and all else, floats too, as nvarchar(max), not as
                // each column's SQL Server type.
                kinds[i] = type.Contains("unique") ? 'g' : type.Contains("date") ? 'd' : type.Trim('[', ']') == "int" ? '4' : type.Contains("int") ? '8' : 's';
                _w.Write(0);
                _w.Write((ushort)1);
                _w.Write(kinds[i] switch
                {
                    'g' => new byte[] { 0x24, 16 },
                    'd' => new byte[] { 0x2A, 7 },
                    's' => new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 },
                    _ => new byte[] { 0x26, (byte)(kinds[i] - '0') },
                });
                _w.Write(BVarChar(reader.GetName(i)));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                _w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                {
                    if (reader.IsDBNull(i) && kinds[i] == 's')
                    {
                        _w.Write(ulong.MaxValue);
                    }
                    else if (reader.IsDBNull(i))
                    {
                        _w.Write((byte)0);
                    }
                    else if (kinds[i] == 's')
                    {
                        // PLP: total length, one chunk (a chunk of length 0 ends the value), then the terminator.
                        byte[] text = Encoding.Unicode.GetBytes(reader.GetString(i));
                        _w.Write((ulong)text.Length);
                        _w.Write(text.Length);
                        _w.Write(text);
                        _w.Write(text.Length == 0 ? new byte[0] : new byte[4]);
                    }
                    else
                    {
                        DateTime d = kinds[i] == 'd' ? reader.GetDateTime(i) : default;
                        byte[] value = kinds[i] switch
                        {
                            'g' => [16, .. reader.GetGuid(i).ToByteArray()],
                            'd' => [8, .. BitConverter.GetBytes(d.TimeOfDay.Ticks)[..5], .. BitConverter.GetBytes((int)(d.Ticks / TimeSpan.TicksPerDay))[..3]],
                            '4' => [4, .. BitConverter.GetBytes(reader.GetInt32(i))],
                            _ => [8, .. BitConverter.GetBytes(reader.GetInt64(i))],
                        };
                        _w.Write(value);
                    }
                }
            }
            return rows;
        }
    }
}
