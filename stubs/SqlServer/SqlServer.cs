// A stand-in for SQL Server, which can't be had here. It listens on 127.0.0.1 and speaks the part of
// TDS that Updatephoto's SqlClient calls use: PRELOGIN (no encryption), LOGIN7, SQL batches and RPC
// calls of stored procedures. Storage and SQL are handed to SQLite, one file <data folder>/<database>.db
// a database, made on first use by running the schema file. It carries only what SQLite lacks:
// CREATE PROCEDURE batches, procedure calls, the CONCAT and LEN functions, and the wire format.
// Start: mono SqlServer.exe <port> <schema file> <data folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlServer
    {
        // Chinese_PRC_CI_AS: char and varchar values travel in code page 936.
        static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        /// <summary>
        /// Only the code page is taken from this collation; string comparisons and procedure-name
        /// lookups in SQLite stay case-sensitive, unlike the case-insensitive Chinese_PRC_CI_AS
        /// that SQL Server would apply.
        /// </summary>
        static readonly Encoding Ansi = Encoding.GetEncoding(936);

        // PRELOGIN answer: VERSION 15.0.2000, ENCRYPTION 2 (not supported), so no TLS follows.
        static readonly byte[] PreLoginReply = { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 };

        static readonly Regex CreateProcedure = new Regex(@"^(?:\s|--[^\n]*\n)*CREATE\s+PROC(?:EDURE)?\s+(\w+)(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        readonly string schemaFile;
        readonly string dataFolder;

        static SqlServer()
        {
            SqliteFunction.RegisterFunction(typeof(Concat));
            SqliteFunction.RegisterFunction(typeof(Len));
        }

        public SqlServer(string schemaFile, string dataFolder)
        {
            this.schemaFile = schemaFile;
            this.dataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
        }

        public static void Main(string[] args)
        {
            new SqlServer(args[1], args[2]).Start(int.Parse(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 at that port; each connection is served on a thread of its own.
        /// </summary>
        public void Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        Tokens reply = new Tokens();
                        try
                        {
                            if (type == 0x12)
                                reply.Write(PreLoginReply);
                            else if (type == 0x10)
                                db = Login(message, reply);
                            else if (type == 0x01)
                                RunBatch(db, Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), reply);
                            else if (type == 0x03)
                                RunRpc(db, message, reply);
                        }
                        catch (Exception ex)
                        {
                            reply = new Tokens();
                            reply.Error(ex.Message);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    if (db != null)
                        db.Dispose();
                }
            }
        }

        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, payload))
                    return null;
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        static void Send(Stream stream, byte[] data)
        {
            const int size = 4088;
            byte packet = 1;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += size, packet++)
            {
                int length = Math.Min(size, data.Length - offset);
                byte[] header = { 0x04, (byte)(offset + length >= data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, packet, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
            }
        }

        /// <summary>
        /// LOGIN7: the database named in the login becomes this connection's SQLite file.
        /// </summary>
        SqliteConnection Login(byte[] login, Tokens reply)
        {
            // The user name and password in the login are never read, so any login succeeds,
            // unlike SQL Server, which checks them.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            SqliteConnection db = Open(database);
            reply.Token(0xE3, t => { t.Write((byte)1); t.BVarChar(database); t.BVarChar(""); });
            reply.Token(0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
            reply.Token(0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); t.BVarChar("SqlServer stand-in"); t.Write(new byte[] { 15, 0, 0, 0 }); });
            reply.Done(0xFD, 0, 0);
            return db;
        }

        SqliteConnection Open(string database)
        {
            string file = Path.Combine(dataFolder, database + ".db");
            lock (this)
            {
                bool created = !File.Exists(file);
                SqliteConnection db = new SqliteConnection("Data Source=" + file);
                db.Open();
                Query(db, "CREATE TABLE IF NOT EXISTS sqlserver_procedures (name TEXT PRIMARY KEY, definition TEXT)", null, new Tokens(), 0xFD);
                if (created)
                    foreach (string batch in Regex.Split(File.ReadAllText(schemaFile), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                        if (batch.Trim().Length > 0)
                            RunBatch(db, batch, new Tokens());
                return db;
            }
        }

        /// <summary>
        /// A batch: CREATE PROCEDURE keeps the procedure; a procedure's name with literal arguments
        /// calls it; anything else goes to SQLite as it is.
        /// </summary>
        void RunBatch(SqliteConnection db, string sql, Tokens reply)
        {
            Match create = CreateProcedure.Match(sql);
            Match call = Regex.Match(sql, @"^\s*(\w+)(.*)$", RegexOptions.Singleline);
            Match procedure = create.Success ? null : Procedure(db, call.Groups[1].Value);
            if (create.Success)
            {
                Query(db, "INSERT OR REPLACE INTO sqlserver_procedures VALUES (@name, @definition)",
                    new Dictionary<string, object> { { "@name", create.Groups[1].Value }, { "@definition", sql } }, reply, 0xFD);
            }
            else if (procedure != null)
            {
                MatchCollection names = Regex.Matches(procedure.Groups[2].Value, @"@\w+");
                // Only quoted string literals are bound, by position; numbers, NULL and named
                // arguments in the call are skipped, unlike SQL Server, which binds them all.
                MatchCollection values = Regex.Matches(call.Groups[2].Value, @"N?'((?:[^']|'')*)'");
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                for (int i = 0; i < names.Count && i < values.Count; i++)
                    parameters[names[i].Value] = values[i].Groups[1].Value.Replace("''", "'");
                Query(db, procedure.Groups[3].Value, parameters, reply, 0xFD);
            }
            else
            {
                Query(db, sql, null, reply, 0xFD);
            }
            // Statements that change rows send no row count here, so SqlClient does not learn how
            // many rows an INSERT, UPDATE or DELETE touched, unlike SQL Server without NOCOUNT.
            reply.Done(0xFD, 0, 0);
        }

        /// <summary>
        /// An RPC call: the procedure's body runs with the parameters bound by name.
        /// </summary>
        void RunRpc(SqliteConnection db, byte[] message, Tokens reply)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = r.ReadInt32();
            string proc = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
            r.ReadUInt16();
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            while (r.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                parameters[name] = ReadValue(r);
            }
            Match procedure = Procedure(db, proc);
            if (procedure == null)
                throw new InvalidOperationException("Could not find stored procedure '" + proc + "'.");
            Query(db, procedure.Groups[3].Value, parameters, reply, 0xFF);
            reply.Write((byte)0x79);
            // The return status is always 0 and output parameters are never sent back, unlike SQL
            // Server, which returns the procedure's RETURN value and its output parameters.
            reply.Write(0);
            reply.Done(0xFE, 0, 0);
        }

        /// <summary>
        /// One parameter value of the types the project sends: int, uniqueidentifier,
        /// smalldatetime, char, varchar, nvarchar and image.
        /// </summary>
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                    r.ReadByte();
                    return r.ReadByte() == 0 ? (object)DBNull.Value : r.ReadInt32();
                case 0x24:
                    r.ReadByte();
                    return r.ReadByte() == 0 ? (object)DBNull.Value : new Guid(r.ReadBytes(16)).ToString();
                case 0x6F:
                    r.ReadByte();
                    if (r.ReadByte() == 0)
                        return DBNull.Value;
                    return new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16()).ToString("yyyy-MM-dd HH:mm:ss");
                case 0xAF:
                case 0xA7:
                case 0xE7:
                    r.ReadUInt16();
                    r.ReadBytes(Collation.Length);
                    int length = r.ReadUInt16();
                    if (length == 0xFFFF)
                        return DBNull.Value;
                    return (type == 0xE7 ? Encoding.Unicode : Ansi).GetString(r.ReadBytes(length));
                case 0x22:
                    r.ReadInt32();
                    int size = r.ReadInt32();
                    return size < 0 ? (object)DBNull.Value : r.ReadBytes(size);
                default:
                    // Any other parameter type is refused here, while SQL Server accepts it.
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
            }
        }

        /// <summary>
        /// The kept CREATE PROCEDURE of that name, parsed: name, parameters and body; null when none.
        /// </summary>
        static Match Procedure(SqliteConnection db, string name)
        {
            using (SqliteCommand command = new SqliteCommand("SELECT definition FROM sqlserver_procedures WHERE name = @name", db))
            {
                command.Parameters.AddWithValue("@name", name);
                string definition = command.ExecuteScalar() as string;
                return definition == null ? null : CreateProcedure.Match(definition);
            }
        }

        /// <summary>
        /// Runs SQL in SQLite and writes each result set as column metadata, rows and a done count.
        /// </summary>
        static void Query(SqliteConnection db, string sql, Dictionary<string, object> parameters, Tokens reply, byte done)
        {
            using (SqliteCommand command = new SqliteCommand(sql, db))
            {
                if (parameters != null)
                    foreach (KeyValuePair<string, object> parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount > 0)
                            reply.Result(reader, done);
                    } while (reader.NextResult());
                }
            }
        }

        class Tokens : BinaryWriter
        {
            public Tokens() : base(new MemoryStream())
            {
            }

            public byte[] ToArray()
            {
                return ((MemoryStream)OutStream).ToArray();
            }

            public void BVarChar(string value)
            {
                Write((byte)value.Length);
                Write(Encoding.Unicode.GetBytes(value));
            }

            public void Token(byte token, Action<Tokens> body)
            {
                Tokens content = new Tokens();
                body(content);
                byte[] bytes = content.ToArray();
                Write(token);
                Write((ushort)bytes.Length);
                Write(bytes);
            }

            public void Done(byte token, ushort status, long count)
            {
                Write(token);
                Write(status);
                Write((ushort)0);
                Write(count);
            }

            public void Error(string message)
            {
                Token(0xAA, t =>
                {
                    // Every error goes out as number 50000, state 1, class 16, unlike SQL Server,
                    // which gives each error its own number.
                    t.Write(50000);
                    t.Write((byte)1);
                    t.Write((byte)16);
                    t.Write((ushort)message.Length);
                    t.Write(Encoding.Unicode.GetBytes(message));
                    t.BVarChar("SqlServer");
                    t.BVarChar("");
                    t.Write(1);
                });
                Done(0xFD, 0x02, 0);
            }

            public void Result(SqliteDataReader reader, byte done)
            {
                int[] kinds = new int[reader.FieldCount];
                Write((byte)0x81);
                Write((ushort)kinds.Length);
                for (int i = 0; i < kinds.Length; i++)
                {
                    kinds[i] = Kind(reader.GetFieldType(i));
                    Write(0);
                    Write((ushort)0x0001);
                    Write(TypeInfos[kinds[i]]);
                    BVarChar(reader.GetName(i));
                }
                long rows = 0;
                for (; reader.Read(); rows++)
                {
                    Write((byte)0xD1);
                    for (int i = 0; i < kinds.Length; i++)
                        Value(kinds[i], reader.GetValue(i));
                }
                Done(done, 0x11, rows);
            }

            // Column types sent back: int, datetime, uniqueidentifier, varbinary(max) and nvarchar(max).
            static readonly byte[][] TypeInfos = { new byte[] { 0x26, 4 }, new byte[] { 0x6F, 8 }, new byte[] { 0x24, 16 },
                new byte[] { 0xA5, 0xFF, 0xFF }, new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray() };

            static int Kind(Type type)
            {
                if (type == typeof(int))
                    return 0;
                if (type == typeof(DateTime))
                    return 1;
                if (type == typeof(Guid))
                    return 2;
                return type == typeof(byte[]) ? 3 : 4;
            }

            void Value(int kind, object value)
            {
                if (value is DBNull)
                {
                    if (kind < 3)
                        Write((byte)0);
                    else
                        Write(ulong.MaxValue);
                    return;
                }
                if (kind < 3)
                    Write(TypeInfos[kind][1]);
                switch (kind)
                {
                    case 0:
                        Write(Convert.ToInt32(value));
                        break;
                    case 1:
                        DateTime time = (DateTime)value;
                        Write((time.Date - new DateTime(1900, 1, 1)).Days);
                        Write((int)(time.TimeOfDay.Ticks * 3 / 100000));
                        break;
                    case 2:
                        Write(((Guid)value).ToByteArray());
                        break;
                    default:
                        byte[] bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            Write(bytes.Length);
                            Write(bytes);
                        }
                        Write(0);
                        break;
                }
            }
        }

        [SqliteFunction(Name = "CONCAT", Arguments = -1, FuncType = FunctionType.Scalar)]
        class Concat : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return string.Concat(args);
            }
        }

        [SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
        class Len : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return args[0] is DBNull ? args[0] : Convert.ToString(args[0], CultureInfo.InvariantCulture).TrimEnd(' ').Length;
            }
        }
    }
}
