// Part of the SQL Server stand-in (see Program.cs): the TDS 7.4 side, just what
// System.Data.SqlClient uses. PRELOGIN (no encryption), LOGIN7 (the database picks the SQLite file),
// SQL batches and RPC (sp_executesql with typed parameters, or a procedure by name); answers result
// sets, row counts and errors as token streams.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly TcpListener listener;
        private readonly SqliteBackend backend;

        public TdsServer(int port, SqliteBackend backend)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.backend = backend;
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            SqliteSession session = null;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        TokenWriter w = new TokenWriter();
                        try
                        {
                            switch (type)
                            {
                                case 0x12: WritePreLogin(w); break;
                                case 0x10:
                                    // Only the database name is taken from LOGIN7. User name and
                                    // password are never checked, unlike SQL Server, which rejects
                                    // a login it cannot authenticate.
                                    string database = Utf16(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70));
                                    try
                                    {
                                        session = backend.Open(database);
                                        WriteLoginAck(w, database);
                                    }
                                    catch (Exception ex)
                                    {
                                        w.Error(4060, "Cannot open database \"" + database + "\" requested by the login. " + ex.Message);
                                        w.Done(0xFD, 0x02, 0, 0);
                                    }
                                    break;
                                case 0x01:
                                    int start = BitConverter.ToInt32(message, 0);
                                    WriteResults(w, session.Execute(Utf16(message, start, (message.Length - start) / 2), new Dictionary<string, object>()), false);
                                    break;
                                case 0x03: WriteRpc(w, session, message); break;
                                case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                                default:
                                    // Message types other than those above, such as transaction
                                    // manager requests, get error 50000 here, while SQL Server
                                    // handles them.
                                    w.Error(50000, "TDS message type " + type + " is not supported by the stand-in");
                                    w.Done(0xFD, 0x02, 0, 0);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            w = new TokenWriter();
                            w.Error(50000, ex.Message);
                            w.Done(0xFD, 0x02, 0, 0);
                        }
                        Send(stream, w.ToArray());
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            finally
            {
                if (session != null) session.Dispose();
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFully(stream, body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] payload)
        {
            const int maxData = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(maxData, payload.Length - offset);
                bool last = offset + n == payload.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
            stream.Flush();
        }

        private static string Utf16(byte[] b, int offset, int chars)
        {
            return Encoding.Unicode.GetString(b, offset, chars * 2);
        }

        private static void WritePreLogin(TokenWriter w)
        {
            // Options VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS; offsets from the start.
            byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0, 1, 2, 4 };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                w.Byte(tokens[i]);
                w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
                w.Byte(0); w.Byte((byte)values[i].Length);
                offset += values[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] v in values) w.Bytes(v);
        }

        private static void WriteLoginAck(TokenWriter w, string database)
        {
            TokenWriter env = new TokenWriter();
            env.Byte(1); env.BVarChar(database); env.BVarChar("master");
            w.Byte(0xE3); w.UShort((ushort)env.Length); w.Bytes(env.ToArray());

            env = new TokenWriter();
            env.Byte(7); env.Byte(5); env.Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); env.Byte(0);
            w.Byte(0xE3); w.UShort((ushort)env.Length); w.Bytes(env.ToArray());

            env = new TokenWriter();
            // Packet size is reported as 4096 whatever the client asked for in LOGIN7, unlike SQL
            // Server, which adopts the requested size within its limits. Send cuts packets at 4096
            // to match.
            env.Byte(4); env.BVarChar("4096"); env.BVarChar("4096");
            w.Byte(0xE3); w.UShort((ushort)env.Length); w.Bytes(env.ToArray());

            TokenWriter ack = new TokenWriter();
            ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Byte(0xAD); w.UShort((ushort)ack.Length); w.Bytes(ack.ToArray());
            w.Done(0xFD, 0, 0, 0);
        }

        private static void WriteRpc(TokenWriter w, SqliteSession session, byte[] m)
        {
            int p = BitConverter.ToInt32(m, 0);
            ushort nameLength = BitConverter.ToUInt16(m, p); p += 2;
            string procedure;
            if (nameLength == 0xFFFF)
            {
                ushort id = BitConverter.ToUInt16(m, p); p += 2;
                procedure = id == 10 ? "sp_executesql" : "#" + id;
            }
            else
            {
                procedure = Utf16(m, p, nameLength); p += nameLength * 2;
            }
            p += 2; // option flags

            List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
            while (p < m.Length && m[p] != 0x80 && m[p] != 0xFF)
            {
                int length = m[p++];
                string name = Utf16(m, p, length); p += length * 2;
                p++; // status flags
                parameters.Add(new KeyValuePair<string, object>(name, TypedValue.Read(m, ref p)));
            }

            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            string sql;
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                sql = (string)parameters[0].Value;
                for (int i = 2; i < parameters.Count; i++) values[parameters[i].Key] = parameters[i].Value;
            }
            else
            {
                sql = "exec " + procedure;
                foreach (KeyValuePair<string, object> kv in parameters) values[kv.Key] = kv.Value;
            }
            bool failed = WriteResults(w, session.Execute(sql, values), true);
            w.Byte(0x79); w.Int(failed ? -6 : 0);
            w.Done(0xFE, (ushort)(failed ? 0x02 : 0), 0, 0);
        }

        /// <summary>Writes each statement's result; true when one failed.</summary>
        private static bool WriteResults(TokenWriter w, List<StatementResult> results, bool inProc)
        {
            byte done = inProc ? (byte)0xFF : (byte)0xFD;
            for (int i = 0; i < results.Count; i++)
            {
                StatementResult r = results[i];
                ushort more = (ushort)(inProc || i < results.Count - 1 ? 0x01 : 0);
                if (r.Error != null)
                {
                    // Every failed statement comes back as error 50000 with severity 16 and the
                    // backend's message. SQL Server instead reports each error's own number and
                    // severity.
                    w.Error(50000, r.Error);
                    w.Done(done, (ushort)(0x02 | (inProc ? 0x01 : 0)), 0, 0);
                    return true;
                }
                if (r.Columns == null)
                {
                    w.Done(done, (ushort)(0x10 | more), 0xC3, r.RowsAffected);
                    continue;
                }
                w.Byte(0x81); w.UShort((ushort)r.Columns.Count);
                foreach (Column c in r.Columns)
                {
                    w.Int(0); w.UShort(0x0001);
                    c.Type.WriteInfo(w);
                    w.BVarChar(c.Name);
                }
                foreach (object[] row in r.Rows)
                {
                    w.Byte(0xD1);
                    for (int c = 0; c < row.Length; c++) r.Columns[c].Type.WriteValue(w, row[c]);
                }
                w.Done(done, (ushort)(0x10 | more), 0xC1, r.Rows.Count);
            }
            if (results.Count == 0) w.Done(done, (ushort)(inProc ? 0x01 : 0), 0, 0);
            return false;
        }
    }

    /// <summary>Builds a TDS token stream, little-endian.</summary>
    public class TokenWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();

        public int Length { get { return (int)buffer.Length; } }
        public byte[] ToArray() { return buffer.ToArray(); }
        public void Byte(byte b) { buffer.WriteByte(b); }
        public void Bytes(byte[] b) { buffer.Write(b, 0, b.Length); }
        public void UShort(ushort v) { Bytes(BitConverter.GetBytes(v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }

        public void BVarChar(string s)
        {
            Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void Done(byte token, ushort status, ushort command, long rows)
        {
            Byte(token); UShort(status); UShort(command); Long(rows);
        }

        public void Error(int number, string message)
        {
            TokenWriter e = new TokenWriter();
            e.Int(number); e.Byte(1); e.Byte(16);
            e.UShort((ushort)message.Length); e.Bytes(Encoding.Unicode.GetBytes(message));
            e.BVarChar("torreRio-stand-in"); e.BVarChar(""); e.Int(1);
            Byte(0xAA); UShort((ushort)e.Length); Bytes(e.ToArray());
        }
    }
}
