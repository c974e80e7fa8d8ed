// Stand-in for the SQL Server that holds ELREDOR's database, so that NorraDex's
// CTServerInfoTool.writeClientVersionToDB runs here. It listens on a loopback port and speaks
// as much TDS as Mono's SqlClient uses for that call: pre-login without encryption, a SQL login
// checked against the user, password and database it was started with, and sp_executesql
// requests, whose statement runs on SQLite (Mono.Data.Sqlite) with the database file attached
// as dbo. A new database gets schema.sql.
//
// Start: mono SqlServer.exe PORT DATAFOLDER USER PASSWORD [DATABASE, default db_ELREDOR]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace NorraDex.Stubs
{
    /// <summary>
    /// Any message other than pre-login, login, or an RPC after a good login ends the connection.
    /// SQL Server, by contrast, also takes SQL batches, attention signals and transaction manager
    /// requests.
    /// </summary>
    public class SqlServer
    {
        const byte PRELOGIN = 0x12, LOGIN7 = 0x10, RPC = 0x03, REPLY = 0x04;
        const byte ERROR = 0xAA, LOGINACK = 0xAD, ENVCHANGE = 0xE3, RETURNSTATUS = 0x79;
        const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;

        readonly TcpListener _listener;
        readonly string _user, _password, _database, _file;

        public static void Main(string[] args)
        {
            SqlServer server = new SqlServer(int.Parse(args[0]), args[1], args[2], args[3],
                args.Length > 4 ? args[4] : "db_ELREDOR");
            Console.WriteLine("Listening on 127.0.0.1:{0}", args[0]);
            server.Serve();
        }

        /// <summary>Creates the database file if it is new and starts listening.</summary>
        public SqlServer(int port, string dataFolder, string user, string password, string database)
        {
            _user = user;
            _password = password;
            _database = database;
            _file = Path.Combine(Path.GetFullPath(dataFolder), database + ".db");
            if (!File.Exists(_file))
            {
                Directory.CreateDirectory(dataFolder);
                string schema = Path.Combine(Path.GetDirectoryName(typeof(SqlServer).Assembly.Location), "schema.sql");
                using (SqliteConnection db = new SqliteConnection("Data Source=" + _file))
                using (SqliteCommand create = new SqliteCommand(File.ReadAllText(schema), db))
                {
                    db.Open();
                    create.ExecuteNonQuery();
                }
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }

        public void Serve()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Talk(client)) { IsBackground = true }.Start();
            }
        }

        void Talk(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                bool loggedIn = false;
                byte type;
                byte[] message;
                try
                {
                    while ((message = Receive(stream, out type)) != null)
                    {
                        if (type == PRELOGIN)
                            Send(stream, PreLogin());
                        else if (type == LOGIN7)
                        {
                            Send(stream, Login(message, out loggedIn));
                            if (!loggedIn)
                                return;
                        }
                        else if (type == RPC && loggedIn)
                            Send(stream, Execute(message));
                        else
                            return;
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>One message, joined from its packets, or null when the client is gone.</summary>
        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!Read(stream, header))
                    return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Read(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0); // end of message
            return message.ToArray();
        }

        static bool Read(Stream stream, byte[] buffer)
        {
            for (int done = 0, n; done < buffer.Length; done += n)
            {
                n = stream.Read(buffer, done, buffer.Length - done);
                if (n <= 0)
                    return false;
            }
            return true;
        }

        static void Send(Stream stream, MemoryStream tokens)
        {
            int length = (int)tokens.Length + 8;
            byte[] header = { REPLY, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 };
            stream.Write(header, 0, header.Length);
            tokens.WriteTo(stream);
        }

        /// <summary>VERSION, ENCRYPTION not supported, INSTOPT, THREADID (empty), MARS off.</summary>
        static MemoryStream PreLogin()
        {
            byte[] options = {
                0x00, 0, 26, 0, 6,
                0x01, 0, 32, 0, 1,
                0x02, 0, 33, 0, 1,
                0x03, 0, 34, 0, 0,
                0x04, 0, 34, 0, 1,
                0xFF,
                15, 0, 0x07, 0xD0, 0, 0,
                0x02,
                0x00,
                0x00 };
            return new MemoryStream(options);
        }

        MemoryStream Login(byte[] login, out bool accepted)
        {
            string user = Field(login, 40, false);
            string password = Field(login, 44, true);
            string database = Field(login, 68, false);
            // Only the one user, password and database given at start are accepted. SQL Server
            // checks the login against its own logins and the user's rights on the database.
            accepted = string.Equals(user, _user, StringComparison.OrdinalIgnoreCase)
                && password == _password
                && string.Equals(database, _database, StringComparison.OrdinalIgnoreCase);

            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            if (!accepted)
            {
                Error(w, 18456, 14, string.Format("Login failed for user '{0}'.", user));
                Done(w, DONE, 0x0002, 0);
                return reply;
            }
            // SQL collation: the client needs it before it sends a command.
            w.Write(ENVCHANGE);
            w.Write((ushort)8);
            w.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
            w.Write(LOGINACK);
            w.Write((ushort)(1 + 4 + 1 + 2 * "SqlServer".Length + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(w, "SqlServer");
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Done(w, DONE, 0, 0);
            return reply;
        }

        /// <summary>A LOGIN7 string: offset and length in characters at the given place.</summary>
        static string Field(byte[] login, int at, bool password)
        {
            int offset = login[at] | login[at + 1] << 8;
            byte[] text = new byte[2 * (login[at + 2] | login[at + 3] << 8)];
            Array.Copy(login, offset, text, 0, text.Length);
            if (password)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    int b = text[i] ^ 0xA5;
                    text[i] = (byte)(b << 4 | b >> 4);
                }
            }
            return Encoding.Unicode.GetString(text);
        }

        /// <summary>sp_executesql: the statement, its parameter list and the named parameters.</summary>
        MemoryStream Execute(byte[] rpc)
        {
            MemoryStream reply = new MemoryStream();
            BinaryWriter w = new BinaryWriter(reply);
            try
            {
                // The procedure id is never read, so every RPC runs as sp_executesql with its
                // first parameter as the statement. SQL Server runs whichever procedure the
                // request names.
                int at = BitConverter.ToInt32(rpc, 0) + 6; // ALL_HEADERS, FF FF, proc id, option flags
                string statement = null;
                List<SqliteParameter> parameters = new List<SqliteParameter>();
                while (at < rpc.Length)
                {
                    string name = Encoding.Unicode.GetString(rpc, at + 1, 2 * rpc[at]);
                    at += 2 + 2 * rpc[at]; // name and status flags
                    object value = Value(rpc, ref at);
                    if (statement == null)
                        statement = (string)value;
                    else if (name != "")
                        parameters.Add(new SqliteParameter(name, value));
                }

                int count;
                // Each request gets a new SQLite connection, so no transaction or SET option
                // carries over to the next request on the same TDS connection, unlike SQL Server.
                using (SqliteConnection db = new SqliteConnection("Data Source=:memory:"))
                using (SqliteCommand attach = new SqliteCommand("ATTACH DATABASE @file AS dbo", db))
                using (SqliteCommand command = new SqliteCommand(statement, db))
                {
                    db.Open();
                    attach.Parameters.Add(new SqliteParameter("@file", _file));
                    attach.ExecuteNonQuery();
                    command.Parameters.AddRange(parameters.ToArray());
                    count = command.ExecuteNonQuery();
                }
                // Only the count from ExecuteNonQuery is reported. Rows a SELECT would yield are
                // never sent, whereas SQL Server returns them as a result set.
                Done(w, DONEINPROC, 0x0011, count);
                ReturnStatus(w);
                Done(w, DONEPROC, 0, 0);
            }
            catch (Exception e)
            {
                reply.SetLength(0);
                // Every failure becomes error 50000 at severity 16 carrying the exception's text,
                // where SQL Server gives each error its own number, state and severity.
                Error(w, 50000, 16, e.Message);
                Done(w, DONEINPROC, 0x0003, 0);
                ReturnStatus(w);
                Done(w, DONEPROC, 0x0002, 0);
            }
            w.Flush();
            return reply;
        }

        /// <summary>A parameter's TYPE_INFO and value, for the types this call sends.</summary>
        static object Value(byte[] rpc, ref int at)
        {
            byte type = rpc[at++];
            int length;
            switch (type)
            {
                case 0xE7: // NVARCHAR
                case 0xA7: // BIGVARCHAR: max length, collation, byte count, code page 1252
                    length = BitConverter.ToUInt16(rpc, at + 7);
                    at += 9;
                    if (length == 0xFFFF)
                        return DBNull.Value;
                    at += length;
                    return (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(rpc, at - length, length);
                case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 s since midnight
                    length = rpc[at + 1];
                    at += 2 + length;
                    if (length == 0)
                        return DBNull.Value;
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(rpc, at - 8))
                        .AddMilliseconds(BitConverter.ToUInt32(rpc, at - 4) * 10.0 / 3);
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN: max length, precision, scale, length, sign, magnitude
                    byte scale = rpc[at + 2];
                    length = rpc[at + 3];
                    at += 4 + length;
                    if (length == 0)
                        return DBNull.Value;
                    byte[] magnitude = new byte[16];
                    Array.Copy(rpc, at - length + 1, magnitude, 0, length - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4),
                        BitConverter.ToInt32(magnitude, 8), rpc[at - length] == 0, scale);
                default:
                    throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported", type));
            }
        }

        static void Error(BinaryWriter w, int number, byte severity, string message)
        {
            w.Write(ERROR);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * "SqlServer".Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1); // state
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, "SqlServer");
            BVarChar(w, "");
            w.Write(1); // line
        }

        static void Done(BinaryWriter w, byte token, int status, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)0); // current command
            w.Write(count);
        }

        static void ReturnStatus(BinaryWriter w)
        {
            w.Write(RETURNSTATUS);
            w.Write(0);
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
