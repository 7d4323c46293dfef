// Stand-in for SQL Server: the TDS side. One session a client connection: PRELOGIN (no
// encryption), LOGIN7 (every login is accepted: sign-in is not rebuilt), SQL batches and
// sp_executesql calls, whose statements the Engine runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServer
{
    /// <summary>
    /// Reads each client message, reassembled from its packets, runs it and buffers the answer
    /// tokens in reply, which Flush sends as packets after every message. Batches and sp_executesql
    /// calls go to the Engine; its results become column metadata, rows, database changes and DONE
    /// tokens, and a SqlError it throws ends the answer with an error token and a DONE carrying the
    /// error flag.
    /// </summary>
    internal class Tds
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Reply = 0x04;
        private const int PacketSize = 4096;
        private readonly Stream stream;
        private readonly Engine engine;
        private MemoryStream reply = new MemoryStream();

        public Tds(TcpClient client, string dataDir)
        {
            stream = client.GetStream();
            engine = new Engine(dataDir);
        }

        #region Session

        public void Run()
        {
            using (engine)
            {
                while (ReadMessage(out byte type, out byte status, out byte[] data))
                {
                    // The reset flag marks the first request on a pooled connection.
                    if ((status & 0x08) != 0) engine.Use(engine.LoginDatabase);
                    switch (type)
                    {
                        case PreLogin:
                            // VERSION, then ENCRYPTION = 2 (not supported), then the terminator.
                            Send(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                            break;
                        case Login7:
                            LogIn(data);
                            break;
                        case SqlBatch:
                            Execute(Encoding.Unicode.GetString(data, HeadersLength(data), data.Length - HeadersLength(data)), new Dictionary<string, object>());
                            break;
                        case Rpc:
                            ExecuteRpc(data);
                            break;
                        case Attention:
                            Done(0x0020, 0);
                            break;
                    }
                    Flush();
                }
            }
        }

        private void LogIn(byte[] data)
        {
            var database = ReadLoginString(data, 68);
            try
            {
                engine.Use(string.IsNullOrEmpty(database) ? "master" : database);
                engine.LoginDatabase = engine.Database;
            }
            catch (SqlError)
            {
                Error(new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed."));
                Done(0x0002, 0);
                return;
            }
            EnvChange(1, UnicodeBVarChar(engine.Database), UnicodeBVarChar("master"));
            // Collation Latin1_General_CI_AS, which the client uses for the text it sends.
            EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34 }, new byte[] { 0 });
            var body = new MemoryStream();
            body.WriteByte(1);
            body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            var name = UnicodeBVarChar("SqlServer stand-in");
            body.Write(name, 0, name.Length);
            body.Write(new byte[] { 16, 0, 0, 0 }, 0, 4);
            Token(0xAD, body.ToArray());
            Done(0, 0);
        }

        /// <summary>
        /// sp_executesql: the statement, the parameter declarations, then the parameters' values.
        /// </summary>
        private void ExecuteRpc(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data, HeadersLength(data), data.Length - HeadersLength(data)), Encoding.Unicode);
            if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != 10)
            {
                Error(new SqlError(2812, "Only sp_executesql is served."));
                Done(0x0002, 0);
                return;
            }
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var name = new string(reader.ReadChars(reader.ReadByte()));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            var parameters = new Dictionary<string, object>();
            for (int i = 2; i < values.Count; i++)
                parameters[values[i].Key] = values[i].Value;
            Execute((string)values[0].Value, parameters);
        }

        private static object ReadValue(BinaryReader reader)
        {
            switch (reader.ReadByte())
            {
                case 0x26:
                    reader.ReadByte();
                    var length = reader.ReadByte();
                    return length == 0 ? null : length == 8 ? reader.ReadInt64() : length == 4 ? reader.ReadInt32() : length == 2 ? reader.ReadInt16() : (object)(long)reader.ReadByte();
                case 0xE7:
                    var max = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (max != 0xFFFF)
                    {
                        var size = reader.ReadUInt16();
                        return size == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(size));
                    }
                    // A partly length-prefixed value: its total length, then chunks ending with 0.
                    if (reader.ReadUInt64() == ulong.MaxValue) return null;
                    var text = new MemoryStream();
                    for (var chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
                        text.Write(reader.ReadBytes(chunk), 0, chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    // Any other parameter type throws here; the exception leaves Run and ends the
                    // connection, whereas SQL Server accepts parameters of all its types.
                    throw new NotSupportedException("Only integer and nvarchar parameters are served.");
            }
        }

        private void Execute(string sql, IDictionary<string, object> parameters)
        {
            var results = new List<Result>();
            try
            {
                engine.Execute(sql, parameters, results, message => Info(message));
            }
            catch (SqlError error)
            {
                SendResults(results, true);
                Error(error);
                Done(0x0002, 0);
                return;
            }
            SendResults(results, false);
        }

        #endregion

        #region Tokens

        private void SendResults(List<Result> results, bool more)
        {
            if (results.Count == 0 && !more) Done(0, 0);
            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                if (result.Columns != null) Rows(result);
                if (result.Database != null) EnvChange(1, UnicodeBVarChar(result.Database), UnicodeBVarChar(result.PreviousDatabase));
                Done((ushort)((more || i < results.Count - 1 ? 0x0001 : 0) | (result.Count >= 0 ? 0x0010 : 0)), Math.Max(result.Count, 0), (ushort)(result.Columns != null ? 0xC1 : 0));
            }
        }

        /// <summary>
        /// COLMETADATA and ROW tokens: whole numbers as INTN(8), anything else as NVARCHAR.
        /// </summary>
        private void Rows(Result result)
        {
            var numeric = new bool[result.Columns.Count];
            var body = new MemoryStream();
            var writer = new BinaryWriter(body, Encoding.Unicode);
            writer.Write((ushort)result.Columns.Count);
            for (int c = 0; c < result.Columns.Count; c++)
            {
                numeric[c] = result.Rows.TrueForAll(r => r[c] == null || r[c] is long);
                writer.Write(0u);
                writer.Write((ushort)0x0001);
                if (numeric[c])
                    writer.Write(new byte[] { 0x26, 8 });
                else
                    writer.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                writer.Write((byte)result.Columns[c].Length);
                writer.Write(result.Columns[c].ToCharArray());
            }
            foreach (var row in result.Rows)
            {
                writer.Write((byte)0xD1);
                for (int c = 0; c < row.Length; c++)
                {
                    if (numeric[c])
                    {
                        writer.Write((byte)(row[c] == null ? 0 : 8));
                        if (row[c] != null) writer.Write((long)row[c]);
                    }
                    else if (row[c] == null)
                        writer.Write((ushort)0xFFFF);
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(row[c], System.Globalization.CultureInfo.InvariantCulture));
                        writer.Write((ushort)text.Length);
                        writer.Write(text);
                    }
                }
            }
            reply.WriteByte(0x81);
            body.WriteTo(reply);
        }

        private void Error(SqlError error)
        {
            Message(0xAA, error.Number, 16, error.Message);
        }

        private void Info(string message)
        {
            Message(0xAB, 0, 0, message);
        }

        private void Message(byte token, int number, byte severity, string message)
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body, Encoding.Unicode);
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(severity);
            writer.Write((ushort)message.Length);
            writer.Write(message.ToCharArray());
            writer.Write(UnicodeBVarChar("localhost"));
            writer.Write((byte)0);
            writer.Write(1);
            Token(token, body.ToArray());
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            var body = new byte[1 + newValue.Length + oldValue.Length];
            body[0] = type;
            newValue.CopyTo(body, 1);
            oldValue.CopyTo(body, 1 + newValue.Length);
            Token(0xE3, body);
        }

        /// <summary>
        /// The client adds the count to RecordsAffected unless the command is a SELECT (0xC1).
        /// </summary>
        private void Done(ushort status, long count, ushort command = 0)
        {
            var writer = new BinaryWriter(reply);
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }

        private void Token(byte token, byte[] body)
        {
            reply.WriteByte(token);
            reply.Write(BitConverter.GetBytes((ushort)body.Length), 0, 2);
            reply.Write(body, 0, body.Length);
        }

        private static byte[] UnicodeBVarChar(string text)
        {
            var bytes = new byte[1 + text.Length * 2];
            bytes[0] = (byte)text.Length;
            Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 1);
            return bytes;
        }

        #endregion

        #region Packets

        private bool ReadMessage(out byte type, out byte status, out byte[] data)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            do
            {
                if (!ReadExactly(header, 8)) { data = null; return false; }
                if (message.Length == 0) { type = header[0]; status = header[1]; }
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(body, body.Length)) { data = null; return false; }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            data = message.ToArray();
            return true;
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0) return false;
            return true;
        }

        private void Send(byte[] body)
        {
            reply.Write(body, 0, body.Length);
        }

        private void Flush()
        {
            var data = reply.ToArray();
            reply = new MemoryStream();
            for (int offset = 0, id = 1; offset < data.Length || offset == 0; id++)
            {
                // Packets are cut at a fixed 4096 bytes with SPID 0 in each header, whatever
                // packet size the client asked for at login; SQL Server fills in the session's
                // SPID and answers the size request with an environment change.
                var length = Math.Min(PacketSize - 8, data.Length - offset);
                var last = offset + length >= data.Length;
                stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 }, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
                if (last) break;
            }
        }

        private static int HeadersLength(byte[] data)
        {
            return BitConverter.ToInt32(data, 0);
        }

        private static string ReadLoginString(byte[] data, int offsetField)
        {
            int offset = BitConverter.ToUInt16(data, offsetField), length = BitConverter.ToUInt16(data, offsetField + 2);
            return Encoding.Unicode.GetString(data, offset, length * 2);
        }

        #endregion
    }
}
