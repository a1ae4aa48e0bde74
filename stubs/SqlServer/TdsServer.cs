// Stand-in for SQL Server, for machines where SQL Server can't be had. It is not SQL Server:
// it speaks enough TDS 7.4 on a loopback port for System.Data.SqlClient (PRELOGIN without
// encryption, LOGIN7, SQL batches, RPC sp_executesql, transaction-manager requests, bulk load)
// and hands every statement, rewritten by TSql, to SQLite through Mono.Data.Sqlite. Each
// database (the login's Initial Catalog) is one SQLite file in the data folder. Every result is
// computed by SQLite from the stored data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        readonly TcpListener m_Listener;
        readonly string m_DataFolder;
        readonly string m_ServerNameFile;
        readonly object m_ServerNameLock = new object();

        /// <summary>
        /// port 0 takes a free port; Port tells which. serverName is what @@SERVERNAME answers
        /// until sp_dropserver and sp_addserver change it; it is kept in the data folder.
        /// </summary>
        public TdsServer(int port, string dataFolder, string serverName)
        {
            m_DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            m_ServerNameFile = Path.Combine(dataFolder, "servername");
            if (!File.Exists(m_ServerNameFile))
            {
                File.WriteAllText(m_ServerNameFile, serverName);
            }
            m_Listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The local server name, null after sp_dropserver until sp_addserver.
        /// </summary>
        public string ServerName
        {
            get
            {
                lock (m_ServerNameLock)
                {
                    string name = File.ReadAllText(m_ServerNameFile);
                    return name.Length == 0 ? null : name;
                }
            }
            set
            {
                lock (m_ServerNameLock)
                {
                    File.WriteAllText(m_ServerNameFile, value ?? "");
                }
            }
        }

        internal object ServerNameLock
        {
            get { return m_ServerNameLock; }
        }

        public void Start()
        {
            m_Listener.Start();
            var thread = new Thread(AcceptLoop) { IsBackground = true, Name = "TDS accept" };
            thread.Start();
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                client.NoDelay = true;
                var session = new TdsSession(this, client);
                new Thread(session.Run) { IsBackground = true, Name = "TDS session" }.Start();
            }
        }

        internal SqliteConnection OpenDatabase(string name)
        {
            // Opening sets the journal mode; WAL lets sessions on one database read while another writes.
            var connection = new SqliteConnection("Data Source=" + Path.Combine(m_DataFolder, name + ".db") + ";Journal Mode=WAL");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout=10000;";
                command.ExecuteNonQuery();
            }
            return connection;
        }
    }

    /// <summary>
    /// A SQL Server error to be sent as an ERROR token.
    /// </summary>
    class TdsError : Exception
    {
        public readonly int Number;

        public TdsError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    /// <summary>
    /// One client connection: reads TDS messages and answers each one.
    /// </summary>
    partial class TdsSession
    {
        const byte PacketResult = 4;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        internal const byte CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TdsServer m_Server;
        readonly TcpClient m_Client;
        readonly Stream m_Stream;
        int m_PacketSize = 4096;
        string m_Database = "master";
        SqliteConnection m_Db;
        long m_TransactionId;
        bool m_InTransaction;
        bool m_FmtOnly;

        public TdsSession(TdsServer server, TcpClient client)
        {
            m_Server = server;
            m_Client = client;
            m_Stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type, status;
                    byte[] message = ReadMessage(out type, out status);
                    if (message == null)
                    {
                        break;
                    }
                    // A pooled connection asks for a reset (dropping its transaction) with its next request.
                    if ((status & 0x08) != 0 && m_InTransaction)
                    {
                        Execute("ROLLBACK");
                        m_InTransaction = false;
                    }
                    var response = new TokenWriter();
                    switch (type)
                    {
                        case 18:
                            Send(PreLoginResponse(), PacketResult);
                            continue;
                        case 16:
                            Login(message, response);
                            break;
                        case 1:
                            SqlBatch(message, response);
                            break;
                        case 3:
                            Rpc(message, response);
                            break;
                        case 14:
                            TransactionManager(message, response);
                            break;
                        case 7:
                            BulkLoad(message, response);
                            break;
                        case 6:
                            response.Done(0xFD, DoneAttention, 0, 0);
                            break;
                        default:
                            throw new InvalidDataException("TDS packet type " + type + " is not served");
                    }
                    Send(response.ToArray(), PacketResult);
                }
            }
            catch (IOException)
            {
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("SQL Server stand-in: session ended: " + e);
            }
            finally
            {
                if (m_Db != null)
                {
                    m_Db.Dispose();
                }
                m_Client.Close();
            }
        }

        #region Packets

        byte[] ReadMessage(out byte type, out byte status)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            status = 0;
            while (true)
            {
                if (!ReadFully(header, 8))
                {
                    return null;
                }
                type = header[0];
                status |= header[1];
                int length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadFully(body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        bool ReadFully(byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                int read = m_Stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        void Send(byte[] data, byte type)
        {
            int chunk = m_PacketSize - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                var packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                m_Stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
            m_Stream.Flush();
        }

        #endregion

        #region Login

        static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), terminator.
            byte[][] options = { new byte[] { 10, 50, 0x06, 0x40, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var data = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                data.WriteByte((byte)i);
                data.WriteByte((byte)(offset >> 8));
                data.WriteByte((byte)offset);
                data.WriteByte(0);
                data.WriteByte((byte)options[i].Length);
                offset += options[i].Length;
            }
            data.WriteByte(0xFF);
            foreach (byte[] option in options)
            {
                data.Write(option, 0, option.Length);
            }
            return data.ToArray();
        }

        /// <summary>
        /// Any login is accepted here: the user name and password in LOGIN7 are never read or
        /// checked, whereas SQL Server refuses bad credentials with error 18456.
        /// </summary>
        void Login(byte[] message, TokenWriter response)
        {
            int packetSize = BitConverter.ToInt32(message, 8);
            int databaseOffset = BitConverter.ToUInt16(message, 68);
            int databaseLength = BitConverter.ToUInt16(message, 70);
            string database = Encoding.Unicode.GetString(message, databaseOffset, databaseLength * 2);
            m_Database = database.Length == 0 ? "master" : database;
            // An Initial Catalog that does not exist becomes a new empty SQLite file when it is
            // opened, whereas SQL Server fails the login with error 4060.
            m_Db = m_Server.OpenDatabase(m_Database);

            response.EnvChange(1, m_Database, "master");
            response.Write((byte)0xE3);
            response.Write((ushort)(3 + Collation.Length));
            response.Write((byte)7);
            response.Write((byte)Collation.Length);
            response.Write(Collation);
            response.Write((byte)0);
            // LOGINACK: SQL Server 2008 R2 (10.50.1600) speaking TDS 7.4.
            var progName = "Microsoft SQL Server";
            response.Write((byte)0xAD);
            response.Write((ushort)(1 + 4 + 1 + progName.Length * 2 + 4));
            response.Write((byte)1);
            response.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            response.BVarChar(progName);
            response.Write(new byte[] { 10, 50, 0x06, 0x40 });
            if (packetSize >= 512 && packetSize <= 32767)
            {
                response.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), m_PacketSize.ToString(CultureInfo.InvariantCulture));
                m_PacketSize = packetSize;
            }
            response.Done(0xFD, 0, 0, 0);
        }

        #endregion

        #region Requests

        /// <summary>
        /// Skips ALL_HEADERS at the start of a request.
        /// </summary>
        static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        void SqlBatch(byte[] message, TokenWriter response)
        {
            int start = SkipHeaders(message);
            string sql = Encoding.Unicode.GetString(message, start, message.Length - start);
            RunBatch(sql, new List<SqliteParameter>(), response, false);
        }

        void Rpc(byte[] message, TokenWriter response)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.BaseStream.Position = SkipHeaders(message);
            while (reader.BaseStream.Position < message.Length)
            {
                string procedure;
                ushort nameLength = reader.ReadUInt16();
                if (nameLength == 0xFFFF)
                {
                    ushort procId = reader.ReadUInt16();
                    // Only sp_executesql is served among the procedure ids TDS defines; a call by
                    // id to any other, such as sp_prepare or sp_execute, ends the session, where
                    // SQL Server would run it.
                    if (procId != 10)
                    {
                        throw new InvalidDataException("RPC procedure id " + procId + " is not served");
                    }
                    procedure = "sp_executesql";
                }
                else
                {
                    procedure = Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
                }
                reader.ReadUInt16();
                var values = new List<KeyValuePair<string, object>>();
                while (reader.BaseStream.Position < message.Length && message[reader.BaseStream.Position] != 0xFF)
                {
                    string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                    reader.ReadByte();
                    var type = TypeInfo.Read(reader);
                    values.Add(new KeyValuePair<string, object>(name, type.ReadValue(reader)));
                }
                if (reader.BaseStream.Position < message.Length)
                {
                    reader.ReadByte();
                }

                var parameters = new List<SqliteParameter>();
                string sql;
                if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    sql = (string)values[0].Value;
                    for (int i = 2; i < values.Count; i++)
                    {
                        parameters.Add(new SqliteParameter(values[i].Key, ToSqlite(values[i].Value)));
                    }
                }
                else
                {
                    // A stored procedure called by name runs as EXEC with its parameters.
                    var call = new StringBuilder("EXEC " + procedure);
                    for (int i = 0; i < values.Count; i++)
                    {
                        string name = values[i].Key.Length > 0 ? values[i].Key : "@__p" + i;
                        call.Append(i == 0 ? " " : ", ").Append(name);
                        parameters.Add(new SqliteParameter(name, ToSqlite(values[i].Value)));
                    }
                    sql = call.ToString();
                }
                bool failed = RunBatch(sql, parameters, response, true);
                response.Write((byte)0x79);
                response.Write(failed ? 1 : 0);
                response.Done(0xFE, failed ? DoneError : (ushort)0, 0, 0);
            }
        }

        /// <summary>
        /// Values as SQLite stores them: doubles stay doubles (bit-exact), dates become ISO text.
        /// </summary>
        static object ToSqlite(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            if (value is decimal)
            {
                // A decimal is stored as a double here, so it keeps only about 15 to 17
                // significant digits, where SQL Server's decimal keeps up to 38 exact digits.
                return (double)(decimal)value;
            }
            if (value is Guid)
            {
                return value.ToString();
            }
            return value;
        }

        void TransactionManager(byte[] message, TokenWriter response)
        {
            int position = SkipHeaders(message);
            ushort request = BitConverter.ToUInt16(message, position);
            byte[] descriptor = BitConverter.GetBytes(m_TransactionId);
            switch (request)
            {
                case 5:
                    Execute("BEGIN");
                    m_InTransaction = true;
                    m_TransactionId++;
                    response.EnvChange(8, BitConverter.GetBytes(m_TransactionId), new byte[0]);
                    break;
                case 7:
                case 8:
                    if (m_InTransaction)
                    {
                        Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                    }
                    m_InTransaction = false;
                    response.EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
                    break;
                default:
                    throw new InvalidDataException("transaction request " + request + " is not served");
            }
            response.Done(0xFD, 0, 0, 0);
        }

        void Execute(string sql)
        {
            using (var command = m_Db.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region Statements

        /// <summary>
        /// Runs each statement of a batch. Returns true when one failed; the rest are not run.
        /// </summary>
        bool RunBatch(string sql, List<SqliteParameter> parameters, TokenWriter response, bool inProc)
        {
            List<string> statements = TSql.Split(sql);
            byte doneToken = inProc ? (byte)0xFF : (byte)0xFD;
            if (statements.Count == 0)
            {
                response.Done(doneToken, 0, 0, 0);
                return false;
            }
            for (int i = 0; i < statements.Count; i++)
            {
                ushort more = (i < statements.Count - 1 || inProc) ? DoneMore : (ushort)0;
                try
                {
                    RunStatement(statements[i], parameters, response, doneToken, more);
                }
                catch (Exception e) when (e is TdsError || e is SqliteException)
                {
                    response.Error(ErrorNumber(e), e.Message, m_Server.ServerName);
                    response.Done(doneToken, (ushort)(DoneError | (inProc ? DoneMore : 0)), 0, 0);
                    return true;
                }
            }
            return false;
        }

        static int ErrorNumber(Exception e)
        {
            var error = e as TdsError;
            if (error != null)
            {
                return error.Number;
            }
            string message = e.Message;
            if (message.Contains("UNIQUE constraint") || message.Contains("PRIMARY KEY"))
            {
                return 2627;
            }
            if (message.Contains("no such table"))
            {
                return 208;
            }
            if (message.Contains("no such column"))
            {
                return 207;
            }
            if (message.Contains("NOT NULL constraint"))
            {
                return 515;
            }
            // Any SQLite error not matched above is reported as 50000, where SQL Server would send
            // its own specific error number.
            return 50000;
        }

        void RunStatement(string statement, List<SqliteParameter> parameters, TokenWriter response, byte doneToken, ushort more)
        {
            string[] words = TSql.Words(statement, 4);
            string first = words.Length > 0 ? words[0].ToUpperInvariant() : "";
            // Every SET option other than FMTONLY is accepted and ignored, so for example SET
            // NOCOUNT ON still leaves row counts in each DONE token and SET XACT_ABORT has no
            // effect, unlike SQL Server.
            if (first == "SET")
            {
                if (words.Length > 2 && words[1].Equals("FMTONLY", StringComparison.OrdinalIgnoreCase))
                {
                    m_FmtOnly = words[2].Equals("ON", StringComparison.OrdinalIgnoreCase);
                }
                response.Done(doneToken, more, 0, 0);
                return;
            }
            if (first == "EXEC" || first == "EXECUTE")
            {
                Procedure(statement, parameters, response, doneToken, more);
                return;
            }
            if (first == "INSERT" && words.Length > 1 && words[1].Equals("BULK", StringComparison.OrdinalIgnoreCase))
            {
                InsertBulk(statement);
                response.Done(doneToken, more, 0, 0);
                return;
            }

            var extra = new List<SqliteParameter>(parameters);
            string sqlite = TSql.Translate(statement, m_InTransaction ? 1 : 0, extra);
            if (extra.Count > parameters.Count)
            {
                extra[extra.Count - 1].Value = m_Server.ServerName;
            }
            using (var command = m_Db.CreateCommand())
            {
                command.CommandText = sqlite;
                foreach (SqliteParameter parameter in extra)
                {
                    if (sqlite.IndexOf(parameter.ParameterName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value));
                    }
                }
                using (var reader = command.ExecuteReader())
                {
                    if (reader.FieldCount > 0)
                    {
                        int count = ResultSet.Write(reader, response, m_FmtOnly);
                        response.Done(doneToken, (ushort)(more | DoneCount), CmdSelect, count);
                    }
                    else if (first == "INSERT" || first == "UPDATE" || first == "DELETE")
                    {
                        byte cmd = first == "INSERT" ? CmdInsert : first == "UPDATE" ? CmdUpdate : CmdDelete;
                        response.Done(doneToken, (ushort)(more | DoneCount), cmd, reader.RecordsAffected);
                    }
                    else
                    {
                        response.Done(doneToken, more, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// The system procedures the library calls: sp_dropserver and sp_addserver, and
        /// sp_tablecollations_100 for bulk copy.
        /// </summary>
        void Procedure(string statement, List<SqliteParameter> parameters, TokenWriter response, byte doneToken, ushort more)
        {
            List<string> arguments;
            string name = TSql.ProcedureCall(statement, out arguments);
            var values = arguments.ConvertAll(argument => ArgumentValue(argument, parameters));
            switch (name.ToLowerInvariant())
            {
                case "sp_dropserver":
                    lock (m_Server.ServerNameLock)
                    {
                        if (!string.Equals(m_Server.ServerName, values[0], StringComparison.OrdinalIgnoreCase))
                        {
                            throw new TdsError(15015, "The server '" + values[0] + "' does not exist. Use sp_helpserver to show available servers.");
                        }
                        m_Server.ServerName = null;
                    }
                    break;
                case "sp_addserver":
                    lock (m_Server.ServerNameLock)
                    {
                        if (values.Count > 1 && "local".Equals(values[1], StringComparison.OrdinalIgnoreCase) && m_Server.ServerName != null)
                        {
                            throw new TdsError(15028, "The server '" + m_Server.ServerName + "' already exists.");
                        }
                        // The new name is answered by @@SERVERNAME at once here, whereas SQL
                        // Server shows a name set by sp_addserver only after the service restarts.
                        m_Server.ServerName = values[0];
                    }
                    break;
                case "sp_tablecollations_100":
                    TableCollations(values[0], response);
                    break;
                // Procedures created by users are never looked up; any name other than the three
                // above gets error 2812 here.
                default:
                    throw new TdsError(2812, "Could not find stored procedure '" + name + "'.");
            }
            response.Done(doneToken, more, 0, 0);
        }

        static string ArgumentValue(string argument, List<SqliteParameter> parameters)
        {
            if (argument.StartsWith("@"))
            {
                SqliteParameter parameter = parameters.Find(p => p.ParameterName.Equals(argument, StringComparison.OrdinalIgnoreCase));
                if (parameter == null)
                {
                    throw new TdsError(137, "Must declare the scalar variable \"" + argument + "\".");
                }
                return Convert.ToString(parameter.Value, CultureInfo.InvariantCulture);
            }
            return argument;
        }

        #endregion
    }
}
