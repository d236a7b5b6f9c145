// Stand-in for SQL Server: a TDS 7.4 listener on 127.0.0.1 for Mono's System.Data.SqlClient. Each database is a
// SQLite file (the login's database name + ".db") in the working directory, and the SQL it receives runs as SQLite SQL.
using Mono.Data.Sqlite;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
            listener.Start();
            Serve(listener);
        }

        public static void Serve(TcpListener listener)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Session(client)) { IsBackground = true }.Start();
            }
        }

        private static void Session(TcpClient client)
        {
            SqliteConnection db = null;
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] msg;
                    while ((msg = Receive(stream, out type)) != null)
                    {
                        var reply = new BinaryWriter(new MemoryStream());
                        switch (type)
                        {
                            case 0x12:
                                // PRELOGIN: VERSION, ENCRYPTION not supported, INSTOPT, THREADID, MARS off
                                reply.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 3, 0, 0, 0, 0, 0, 2, 0, 0 });
                                break;
                            case 0x10:
                                // Any login is accepted: user and password are ignored and the
                                // database name selects a SQLite file, which is created if it is
                                // missing, unlike SQL Server, which checks credentials and rejects
                                // unknown databases.
                                db = new SqliteConnection("Data Source=" + Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), 2 * BitConverter.ToUInt16(msg, 70)) + ".db");
                                db.Open();
                                // Reports SQLite's version as the server version, where SQL Server
                                // reports its own.
                                LoginAck(reply, db.ServerVersion);
                                break;
                            case 0x01:
                                int start = BitConverter.ToInt32(msg, 0);
                                var batch = db.CreateCommand();
                                batch.CommandText = Encoding.Unicode.GetString(msg, start, msg.Length - start);
                                Run(batch, reply);
                                break;
                            case 0x03:
                                Run(Rpc(db, msg), reply);
                                break;
                        }

                        Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    db?.Dispose();
                }
            }
        }

        private static byte[] Receive(Stream stream, out byte type)
        {
            var msg = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(stream, header))
                {
                    return null;
                }

                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body))
                {
                    return null;
                }

                msg.Write(body, 0, body.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return msg.ToArray();
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int n = 0, r; n < buffer.Length; n += r)
            {
                if ((r = stream.Read(buffer, n, buffer.Length - n)) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            do
            {
                int n = Math.Min(4088, data.Length - offset);
                byte status = (byte)(offset + n == data.Length ? 1 : 0);
                stream.Write(new byte[] { 4, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(data, offset, n);
                offset += n;
            }
            while (offset < data.Length);
        }

        private static void LoginAck(BinaryWriter w, string sqliteVersion)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Collation);
            w.Write((byte)0);
            const string name = "SQLite";
            var version = new Version(sqliteVersion);
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * name.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarchar(w, name);
            w.Write(new byte[] { (byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build });
            Done(w, 0, 0);
        }

        // sp_executesql: the statement, its declarations, then the values under their @names
        private static SqliteCommand Rpc(SqliteConnection db, byte[] msg)
        {
            var command = db.CreateCommand();
            int p = BitConverter.ToInt32(msg, 0) + 6;
            for (int index = 0; p < msg.Length; index++)
            {
                string name = Encoding.Unicode.GetString(msg, p + 1, 2 * msg[p]);
                p += 2 + 2 * msg[p];
                object value = DBNull.Value;
                int length;
                if (msg[p++] == 0xE7)
                {
                    length = BitConverter.ToUInt16(msg, p + 7);
                    p += 9;
                    if (length != 0xFFFF)
                    {
                        value = Encoding.Unicode.GetString(msg, p, length);
                    }
                }
                else
                {
                    length = msg[p + 1];
                    p += 2;
                    if (length > 0)
                    {
                        value = length == 1 ? msg[p] : length == 2 ? BitConverter.ToInt16(msg, p) : length == 4 ? BitConverter.ToInt32(msg, p) : (object)BitConverter.ToInt64(msg, p);
                    }
                }

                p += length == 0xFFFF ? 0 : length;
                if (index == 0)
                {
                    command.CommandText = (string)value;
                }
                else if (index > 1)
                {
                    command.Parameters.Add(new SqliteParameter(name, value));
                }
            }

            return command;
        }

        private static void Run(SqliteCommand command, BinaryWriter w)
        {
            try
            {
                using (command)
                using (var reader = command.ExecuteReader())
                {
                    long rows = 0;
                    if (reader.FieldCount > 0)
                    {
                        w.Write((byte)0x81);
                        w.Write((ushort)reader.FieldCount);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            w.Write(0u);
                            w.Write((ushort)1);
                            // Every column is declared as nvarchar(8000) and every value is sent
                            // as invariant-culture text, unlike SQL Server, which sends each
                            // column's real type.
                            w.Write((byte)0xE7);
                            w.Write((ushort)8000);
                            w.Write(Collation);
                            BVarchar(w, reader.GetName(i));
                        }

                        for (; reader.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var bytes = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                w.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
                                w.Write(bytes ?? new byte[0]);
                            }
                        }
                    }
                    else
                    {
                        rows = Math.Max(0, reader.RecordsAffected);
                    }

                    Done(w, 0x10, rows);
                }
            }
            catch (Exception ex)
            {
                var message = Encoding.Unicode.GetBytes(ex.Message);
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + message.Length));
                // Every failure is reported as error 50000, state 1, class 16, carrying SQLite's
                // message, unlike SQL Server, which gives each error its own number.
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)ex.Message.Length);
                w.Write(message);
                w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                Done(w, 2, 0);
            }
        }

        private static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        private static void BVarchar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
