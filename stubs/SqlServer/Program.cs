// Stand-in for SQL Server, for tests and tries on machines that have none. It speaks enough TDS 7.4
// (no TLS) for System.Data.SqlClient: PRELOGIN, LOGIN7, SQL batches and sp_executesql calls with
// int, string and datetime parameters. It hands the SQL on to an in-memory SQLite database that it
// makes from a T-SQL schema file. Usage: SqlServer <port> <schema.sql>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public static class Program
    {
        private static readonly SqliteConnection _db = new("Data Source=:memory:");
        private static readonly DateTime _epoch = new(1900, 1, 1);
        private static readonly byte[] _collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const string DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
        private const int PACKET_SIZE = 4096;

        public static void Main(string[] args)
        {
            _db.Open();
            // The one T-SQL rewrite: an identity column becomes SQLite's rowid key.
            var schema = File.ReadAllText(args[1]).Replace("INT IDENTITY(1,1)", "INTEGER");
            new SqliteCommand(schema, _db).ExecuteNonQuery();
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var (type, payload) = ReadMessage(stream);
                    var w = new BinaryWriter(new MemoryStream());
                    switch (type)
                    {
                        case 0x12:
                            WritePreLogin(w);
                            break;
                        case 0x10:
                            // Sends the login acknowledgement without reading the user, password
                            // or database in LOGIN7, so any login succeeds, unlike SQL Server.
                            WriteLoginAck(w);
                            break;
                        case 0x01:
                        case 0x03:
                            Execute(w, payload, type == 0x03);
                            break;
                        case 0x06:
                            // Nothing is cancelled: each request is answered before the next
                            // message is read.
                            WriteDone(w, 0xFD, 0x20, 0); // attention acknowledged
                            break;
                        default:
                            continue;
                    }
                    Send(stream, ((MemoryStream)w.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
                // The client closed the connection.
            }
        }

        /// <summary>
        /// Reads packets up to the one with the end-of-message bit; the reset-connection bit of a
        /// pooled connection is ignored.
        /// </summary>
        private static (byte Type, byte[] Payload) ReadMessage(Stream stream)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                payload.Write(body);
            } while ((header[1] & 0x01) == 0);
            return (header[0], payload.ToArray());
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte packetId = 1;
            for (var at = 0; at == 0 || at < data.Length; at += PACKET_SIZE - 8)
            {
                var count = Math.Min(PACKET_SIZE - 8, data.Length - at);
                var last = at + count == data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((count + 8) >> 8), (byte)(count + 8), 0, 0, packetId++, 0 });
                stream.Write(data, at, count);
            }
        }

        private static void WritePreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, THREADID, MARS: token, offset and
            // length (big-endian) each, a terminator, then the data.
            byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            Array.ForEach(options, w.Write);
        }

        private static void WriteLoginAck(BinaryWriter w)
        {
            // ENVCHANGE packet size and collation, LOGINACK for TDS 7.4, DONE.
            WriteToken(w, 0xE3, t =>
            {
                t.Write((byte)4);
                WriteBVarchar(t, PACKET_SIZE.ToString());
                WriteBVarchar(t, PACKET_SIZE.ToString());
            });
            WriteToken(w, 0xE3, t =>
            {
                t.Write(new byte[] { 7, (byte)_collation.Length });
                t.Write(_collation);
                t.Write((byte)0);
            });
            WriteToken(w, 0xAD, t =>
            {
                t.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                WriteBVarchar(t, "SqlServerStandIn");
                t.Write(new byte[] { 16, 0, 0, 0 });
            });
            WriteDone(w, 0xFD, 0, 0);
        }

        private static void Execute(BinaryWriter w, byte[] payload, bool rpc)
        {
            var results = new BinaryWriter(new MemoryStream());
            ushort status = 0;
            try
            {
                // One lock on the single shared connection runs every session's commands one after
                // another, where SQL Server runs sessions concurrently.
                lock (_db)
                {
                    using var cmd = ReadCommand(payload, rpc);
                    using var reader = cmd.ExecuteReader();
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            WriteResult(results, reader, rpc);
                        }
                    } while (reader.NextResult());
                    if (reader.RecordsAffected >= 0)
                    {
                        WriteDone(results, rpc ? (byte)0xFF : (byte)0xFD, 0x11, reader.RecordsAffected);
                    }
                }
            }
            catch (Exception e)
            {
                results = new BinaryWriter(new MemoryStream());
                WriteError(results, e);
                status = 0x02;
            }
            w.Write(((MemoryStream)results.BaseStream).ToArray());
            if (rpc)
            {
                w.Write((byte)0x79); // RETURNSTATUS
                // The return status is always 0.
                w.Write(0);
            }
            WriteDone(w, rpc ? (byte)0xFE : (byte)0xFD, status, 0);
        }

        private static SqliteCommand ReadCommand(byte[] payload, bool rpc)
        {
            var r = new BinaryReader(new MemoryStream(payload));
            r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            var cmd = new SqliteCommand { Connection = _db };
            if (!rpc)
            {
                cmd.CommandText = ReadUnicode(r, (payload.Length - (int)r.BaseStream.Position) / 2);
                return cmd;
            }
            // ProcIDSwitch and ProcID 10, sp_executesql, then the option flags.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
            {
                // Any other RPC, including a stored procedure call, fails and comes back as error
                // 50000, while SQL Server would run it.
                throw new NotSupportedException("Only sp_executesql is supported.");
            }
            r.ReadUInt16();
            cmd.CommandText = (string)ReadParameter(r).Value!;
            ReadParameter(r); // the parameters' declaration
            while (r.BaseStream.Position < payload.Length)
            {
                var (name, value) = ReadParameter(r);
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            }
            return cmd;
        }

        private static (string Name, object? Value) ReadParameter(BinaryReader r)
        {
            var name = ReadUnicode(r, r.ReadByte());
            r.ReadByte(); // status flags
            var type = r.ReadByte();
            if (type == 0xE7) // NVARCHAR: max length, collation, then the length or 0xFFFF for NULL
            {
                r.ReadBytes(7);
                var length = r.ReadUInt16();
                return (name, length == 0xFFFF ? null : ReadUnicode(r, length / 2));
            }
            r.ReadByte(); // max length
            var size = r.ReadByte();
            if (size == 0)
            {
                return (name, null);
            }
            // Only integer, NVARCHAR and DATETIME parameters are read; any other type fails the
            // whole call. A datetime is stored as text, so SQLite compares dates as strings.
            object value = (type, size) switch
            {
                (0x26, 1) => r.ReadByte(),
                (0x26, 2) => r.ReadInt16(),
                (0x26, 4) => r.ReadInt32(),
                (0x26, 8) => r.ReadInt64(),
                // DATETIMEN: days since 1900-01-01, then 1/300 s ticks; kept as text that sorts.
                (0x6F, 8) => _epoch.AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0)
                    .ToString(DATE_FORMAT, CultureInfo.InvariantCulture),
                _ => throw new NotSupportedException($"Parameter type 0x{type:X2} ({size} bytes) is not supported.")
            };
            return (name, value);
        }

        private static void WriteResult(BinaryWriter w, SqliteDataReader reader, bool rpc)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // COLMETADATA: a declared DATETIME column as DATETIMEN, integers as INTN (4 bytes when
            // they all fit), reals as FLTN, the rest as NVARCHAR(4000).
            var types = new (byte Type, byte Size)[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                var values = rows.Select(row => row[i]).Where(v => v is not DBNull).ToList();
                // The column type is taken from the first non-null value, so a column that holds
                // only nulls is sent as NVARCHAR, whatever SQL Server would report for it.
                types[i] = reader.GetDataTypeName(i).Contains("DATE", StringComparison.OrdinalIgnoreCase) ? ((byte)0x6F, (byte)8)
                    : values.FirstOrDefault() is double ? ((byte)0x6D, (byte)8)
                    : values.FirstOrDefault() is not long ? ((byte)0xE7, (byte)0)
                    : ((byte)0x26, (byte)(values.All(v => (long)v is >= int.MinValue and <= int.MaxValue) ? 4 : 8));
                w.Write(0); // user type
                w.Write((ushort)1); // flags: nullable
                w.Write(types[i].Type);
                if (types[i].Type == 0xE7)
                {
                    w.Write((ushort)8000);
                    w.Write(_collation);
                }
                else
                {
                    w.Write(types[i].Size);
                }
                WriteBVarchar(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (var i = 0; i < row.Length; i++)
                {
                    WriteValue(w, types[i], row[i]);
                }
            }
            WriteDone(w, rpc ? (byte)0xFF : (byte)0xFD, 0x11, rows.Count);
        }

        private static void WriteValue(BinaryWriter w, (byte Type, byte Size) type, object value)
        {
            if (type.Type == 0xE7)
            {
                var text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture)!);
                w.Write((ushort)(text?.Length ?? 0xFFFF));
                w.Write(text ?? Array.Empty<byte>());
                return;
            }
            if (value is DBNull)
            {
                w.Write((byte)0);
                return;
            }
            w.Write(type.Size);
            if (type.Type == 0x6F)
            {
                var date = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                w.Write((date.Date - _epoch).Days);
                w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else if (type.Type == 0x6D)
            {
                w.Write((double)value);
            }
            else if (type.Size == 4)
            {
                w.Write((int)(long)value);
            }
            else
            {
                w.Write((long)value);
            }
        }

        /// <summary>
        /// An ERROR token: SQLite's unique and primary key failures under SQL Server's numbers and
        /// wording, any other failure as error 50000.
        /// </summary>
        private static void WriteError(BinaryWriter w, Exception e)
        {
            // Only the two SQLite constraint failures get SQL Server's numbers; every other error,
            // including foreign key failures, is reported as 50000.
            var (number, text) = (e as SqliteException)?.SqliteExtendedErrorCode switch
            {
                2067 => (2601, $"Cannot insert duplicate key row with unique index. ({e.Message})"),
                1555 => (2627, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key. ({e.Message})"),
                _ => (50000, e.Message)
            };
            WriteToken(w, 0xAA, t =>
            {
                t.Write(number);
                t.Write(new byte[] { 1, (byte)(number == 50000 ? 16 : 14) });
                t.Write((ushort)text.Length);
                t.Write(Encoding.Unicode.GetBytes(text));
                WriteBVarchar(t, "SqlServerStandIn");
                WriteBVarchar(t, "");
                t.Write(1);
            });
        }

        private static void WriteToken(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var t = new BinaryWriter(new MemoryStream());
            body(t);
            var bytes = ((MemoryStream)t.BaseStream).ToArray();
            w.Write(token);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void WriteBVarchar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static string ReadUnicode(BinaryReader r, int chars)
        {
            return Encoding.Unicode.GetString(r.ReadBytes(chars * 2));
        }
    }
}
