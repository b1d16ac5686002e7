// A stand-in for SQL Server, for machines that cannot run it; not part of the library. It listens
// on 127.0.0.1, speaks the part of SQL Server's TDS protocol that System.Data.SqlClient uses for
// what Alveren.Feanor.Biz sends (login without encryption, SQL batches, RPC of sp_executesql and of
// stored procedures), and runs the SQL on an in-memory SQLite database through Microsoft.Data.Sqlite,
// after translating the T-SQL that the library and sql/Feanor.sql use.
// Usage: SqlServerStandIn [port] [script]   (1434 and sql/Feanor.sql by default)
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
using Microsoft.Data.Sqlite;

namespace Alveren.Feanor.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1434;
            Start(port, args.Length > 1 ? args[1] : Path.Combine("sql", "Feanor.sql"));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Creates the database from the script, whose batches are separated by GO lines, and
        /// serves each connection on a thread of its own.
        /// </summary>
        public static void Start(int port, string script)
        {
            Database db = new Database();
            foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                db.Run(batch, new List<KeyValuePair<string, object>>(), new Tokens());
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => new Session(client.GetStream(), db).Serve()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// The one SQLite database that all connections share, and the stored procedures.
    /// </summary>
    class Database
    {
        const string DateFormat = "'%Y-%m-%d %H:%M:%f'";
        // The text that SQLMethods.FormatSQL makes of a date; SQLite gets a dot before the milliseconds.
        const string DateText = @"(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d):(\d{3})";
        readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Database()
        {
            connection.Open();
        }

        /// <summary>
        /// A missing procedure ends up as an error numbered 50000, where SQL Server reports its own
        /// error number for an unknown procedure.
        /// </summary>
        public int Call(string procedure, List<KeyValuePair<string, object>> values, Tokens output)
        {
            string body;
            lock (this)
            {
                if (!procedures.TryGetValue(procedure, out body))
                    throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
            }
            return Run(body, values, output);
        }

        /// <summary>
        /// Runs one batch, writing each result set to output, and returns the rows it changed.
        /// CREATE PROCEDURE keeps the body, to be run when the procedure is called.
        /// </summary>
        public int Run(string sql, List<KeyValuePair<string, object>> values, Tokens output)
        {
            sql = Regex.Replace(sql, "--.*", "");
            Match procedure = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\w+)[\s\S]*?\bAS\b([\s\S]*)$", RegexOptions.IgnoreCase);
            // All connections share this one in-memory SQLite database and run one batch at a time
            // under this lock. Unlike SQL Server, sessions never run side by side, and there is no
            // isolation between them.
            lock (this)
            {
                if (procedure.Success)
                {
                    procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
                    return -1;
                }
                if (sql.Trim().Length == 0)
                    return -1;
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = Translate(sql);
                    foreach (KeyValuePair<string, object> value in values)
                        command.Parameters.AddWithValue(value.Key,
                            value.Value is string text ? Regex.Replace(text, "^" + DateText + "$", "$1.$2") : value.Value ?? DBNull.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                output.ResultSet(reader);
                        } while (reader.NextResult());
                        return reader.RecordsAffected;
                    }
                }
            }
        }

        static string Translate(string sql)
        {
            RegexOptions ignoreCase = RegexOptions.IgnoreCase;
            sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", ignoreCase);
            sql = Regex.Replace(sql, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+([^;]*)", "SELECT $2 LIMIT $1", ignoreCase);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", ignoreCase);
            sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "strftime(" + DateFormat + ",'now','localtime')", ignoreCase);
            sql = Regex.Replace(sql, @"\bDATEADD\s*\(\s*(\w+)\s*,\s*(-?\d+)\s*,((?:[^()]|(?<open>\()|(?<-open>\)))*)\)", m =>
            {
                int number = int.Parse(m.Groups[2].Value);
                string unit = m.Groups[1].Value.ToLowerInvariant();
                if (unit == "week")
                {
                    number *= 7;
                    unit = "day";
                }
                return "strftime(" + DateFormat + "," + m.Groups[3].Value + ",'" + number + " " + unit + "s')";
            }, ignoreCase);
            return Regex.Replace(sql, "'" + DateText + "'", "'$1.$2'");
        }
    }

    /// <summary>
    /// Writes the tokens of one response: TDS 7.4, little-endian unless said otherwise.
    /// </summary>
    class Tokens
    {
        /// <summary>
        /// Every nvarchar column and the login answer report this one collation, whatever the
        /// schema declares. SQL Server reports each column's own collation.
        /// </summary>
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly DateTime DateZero = new DateTime(1900, 1, 1);
        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter w;

        /// <summary>
        /// DONE after each result set of a batch, DONEINPROC within an RPC.
        /// </summary>
        public byte ResultDone = 0xFD;

        public Tokens()
        {
            w = new BinaryWriter(buffer);
        }

        public byte[] ToArray()
        {
            return buffer.ToArray();
        }

        public void Login()
        {
            EnvChange(1, "FEANOR", "");
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            // The packet size is fixed at Session.PacketSize, whatever size the client's login
            // asks for. SQL Server can agree to the size the client requests.
            EnvChange(4, Session.PacketSize.ToString(), "");
            string name = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + 2 * name.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4 }); // SQL interface, TDS 7.4 (big-endian)
            BVarChar(name);
            w.Write(new byte[] { 16, 0, 0, 0 });
            Done(0xFD, 0, 0);
        }

        public void Done(int token, int status, long count)
        {
            w.Write((byte)token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        public void Error(string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * message.Length));
            // Every error goes out as number 50000, state 1, class 16, with empty server and
            // procedure names. SQL Server reports each error's own number, state and severity.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar("");
            BVarChar("");
            w.Write(1);
        }

        /// <summary>
        /// Sends the columns typed by their declared SQL types (int, bit, real, float, datetime,
        /// nvarchar), an expression's by its values, then the rows.
        /// </summary>
        public void ResultSet(SqliteDataReader reader)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            char[] types = new char[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                // A column whose declared type is not listed, such as an expression, is typed from
                // its values. A column holding only nulls therefore comes back as nvarchar, where
                // SQL Server types it from the expression.
                types[i] = TypeOf(reader.GetDataTypeName(i).ToLowerInvariant(), rows.Select(row => row[i]).Where(v => !(v is DBNull)));
                w.Write(0);
                w.Write((ushort)1); // nullable
                switch (types[i])
                {
                    case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                    case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                    case 'r': w.Write(new byte[] { 0x6D, 4 }); break;
                    case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                    case 'd': w.Write(new byte[] { 0x6F, 8 }); break;
                    default:
                        w.Write((byte)0xE7);
                        w.Write((ushort)8000);
                        w.Write(Collation);
                        break;
                }
                BVarChar(reader.GetName(i));
            }
            long start = buffer.Position;
            try
            {
                foreach (object[] row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++)
                        Value(types[i], row[i]);
                }
            }
            catch
            {
                buffer.SetLength(start); // no half row before the error
                throw;
            }
            Done(ResultDone, 0x11, rows.Count); // more, count
        }

        static char TypeOf(string declared, IEnumerable<object> values)
        {
            switch (declared)
            {
                case "int":
                case "integer": return 'i';
                case "bit": return 'b';
                case "real": return 'r';
                case "float": return 'f';
                case "datetime": return 'd';
                case "nvarchar": return 's';
            }
            object first = values.FirstOrDefault();
            if (first is long)
                return values.All(v => (long)v == (int)(long)v) ? 'i' : 'l';
            return first is double ? 'f' : 's';
        }

        void Value(char type, object value)
        {
            if (value is DBNull)
            {
                if (type == 's')
                    w.Write(ushort.MaxValue);
                else
                    w.Write((byte)0);
                return;
            }
            CultureInfo invariant = CultureInfo.InvariantCulture;
            switch (type)
            {
                case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(value, invariant)); break;
                case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(value, invariant)); break;
                case 'b': w.Write((byte)1); w.Write(Convert.ToBoolean(value, invariant)); break;
                case 'r': w.Write((byte)4); w.Write(Convert.ToSingle(value, invariant)); break;
                case 'f': w.Write((byte)8); w.Write(Convert.ToDouble(value, invariant)); break;
                case 'd':
                    // An empty string stored as a datetime is SQL Server's day zero, 1900-01-01.
                    string text = Convert.ToString(value, invariant);
                    DateTime date = text.Length == 0 ? DateZero : DateTime.Parse(text, invariant);
                    w.Write((byte)8);
                    w.Write((date.Date - DateZero).Days);
                    w.Write((uint)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                default:
                    byte[] bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, invariant));
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                    break;
            }
        }

        void EnvChange(byte type, string value, string old)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (value.Length + old.Length)));
            w.Write(type);
            BVarChar(value);
            BVarChar(old);
        }

        void BVarChar(string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }

    /// <summary>
    /// One client connection: reads its requests and answers each in full.
    /// </summary>
    class Session
    {
        public const int PacketSize = 4096;
        readonly Stream stream;
        readonly Database db;

        public Session(Stream stream, Database db)
        {
            this.stream = stream;
            this.db = db;
        }

        public void Serve()
        {
            try
            {
                byte[] header = new byte[8];
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    do
                    {
                        stream.ReadExactly(header);
                        byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
                        stream.ReadExactly(part);
                        message.Write(part);
                    } while ((header[1] & 1) == 0); // end of message
                    // The prelogin answer is the same whatever the client sends. Unlike SQL
                    // Server, which can negotiate encryption, this server cannot accept a client
                    // that requires encryption.
                    if (header[0] == 0x12)
                    {
                        // PRELOGIN: version 16.0, encryption not supported, instance name accepted.
                        Send(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0 });
                        continue;
                    }
                    Tokens output = new Tokens();
                    // The login is accepted without checking the user name or password, unlike SQL
                    // Server.
                    if (header[0] == 0x10)
                        output.Login();
                    else if (header[0] == 0x06)
                        output.Done(0xFD, 0x20, 0); // attention acknowledged
                    else
                        Execute(header[0], message.ToArray(), output);
                    Send(output.ToArray());
                }
            }
            catch (Exception)
            {
                // The client has gone.
            }
            finally
            {
                stream.Dispose();
            }
        }

        void Execute(byte type, byte[] message, Tokens output)
        {
            byte done = (byte)(type == 0x03 ? 0xFE : 0xFD);
            if (type == 0x03)
                output.ResultDone = 0xFF;
            try
            {
                int position = BitConverter.ToInt32(message, 0); // past ALL_HEADERS
                int count;
                if (type == 0x01)
                    count = db.Run(Encoding.Unicode.GetString(message, position, message.Length - position), new List<KeyValuePair<string, object>>(), output);
                else if (type == 0x03)
                    count = Rpc(message, position, output);
                else
                    throw new NotSupportedException("Request type " + type + " is not supported.");
                // One DONE token ends the whole batch with the count of rows it changed, where SQL
                // Server sends one for each statement.
                output.Done(done, count >= 0 ? 0x10 : 0, Math.Max(count, 0));
            }
            catch (Exception e)
            {
                output.Error(e.Message);
                output.Done(done, 2, 0);
            }
        }

        /// <summary>
        /// sp_executesql (procedure id 10: the statement, its declarations, then the values) or a
        /// stored procedure called by name.
        /// </summary>
        int Rpc(byte[] message, int position, Tokens output)
        {
            // Any procedure given by id is run as sp_executesql, whatever the id is. SQL Server
            // runs each special procedure id differently.
            int length = BitConverter.ToUInt16(message, position);
            position += 2;
            string procedure = null;
            if (length == 0xFFFF)
                position += 2;
            else
            {
                procedure = Encoding.Unicode.GetString(message, position, 2 * length);
                position += 2 * length;
            }
            position += 2; // option flags
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            while (position < message.Length)
            {
                length = message[position++];
                string name = Encoding.Unicode.GetString(message, position, 2 * length);
                position += 2 * length + 1; // and the status flags
                values.Add(new KeyValuePair<string, object>(name, ReadValue(message, ref position)));
            }
            if (procedure != null)
                return db.Call(procedure, values, output);
            string sql = (string)values[0].Value;
            values.RemoveRange(0, 2);
            return db.Run(sql, values, output);
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value: nvarchar, int, bit or float.
        /// </summary>
        static object ReadValue(byte[] message, ref int position)
        {
            // Parameters of any type other than nvarchar, int, bit or float fail here, datetime
            // among them, where SQL Server accepts them.
            byte type = message[position++];
            int length;
            if (type == 0xE7)
            {
                position += 7; // maximum length, collation
                length = BitConverter.ToUInt16(message, position);
                position += 2;
                if (length == 0xFFFF)
                    return null;
                position += length;
                return Encoding.Unicode.GetString(message, position - length, length);
            }
            position++; // maximum length
            length = message[position++];
            int at = position;
            position += length;
            if (length == 0)
                return null;
            switch (type)
            {
                case 0x26: return length == 8 ? BitConverter.ToInt64(message, at) : length == 4 ? BitConverter.ToInt32(message, at) : length == 2 ? BitConverter.ToInt16(message, at) : message[at];
                case 0x68: return message[at] != 0;
                case 0x6D: return length == 8 ? BitConverter.ToDouble(message, at) : BitConverter.ToSingle(message, at);
            }
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                int part = Math.Min(payload.Length - offset, PacketSize - 8);
                bool last = offset + part == payload.Length;
                int size = part + 8;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)(size >> 8), (byte)size, 0, 0, packet++, 0 });
                stream.Write(payload, offset, part);
                offset += part;
            } while (offset < payload.Length);
        }
    }
}
