using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace AlignData.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once for all tests on a free port with a temp data folder.
    /// </summary>
    public class StandIn : IDisposable
    {
        static int s_Databases;
        readonly string m_Folder = Path.Combine(Path.GetTempPath(), "aligndata-tests-" + Guid.NewGuid().ToString("N"));

        public StandIn()
        {
            Server = new TdsServer(0, m_Folder, Environment.MachineName + @"\SQLPHYSICS");
            Server.Start();
        }

        public TdsServer Server { get; }

        public string ConnectionString(string database)
        {
            return "Data Source=127.0.0.1," + Server.Port + ";Initial Catalog=" + database + ";User ID=sa;Password=standin";
        }

        /// <summary>
        /// An open connection to a new, empty database; each SQL statement given is run on it.
        /// </summary>
        public SqlConnection NewDatabase(params string[] statements)
        {
            var connection = new SqlConnection(ConnectionString("db" + System.Threading.Interlocked.Increment(ref s_Databases)));
            connection.Open();
            foreach (string statement in statements)
            {
                Execute(connection, statement);
            }
            return connection;
        }

        /// <summary>
        /// A new database with the one table that create makes, holding rows such as "(1, 2.5)".
        /// </summary>
        public SqlConnection NewTable(string create, string table, params string[] rows)
        {
            return NewDatabase(new[] { create }.Concat(rows.Select(row => "INSERT INTO [" + table + "] VALUES " + row)).ToArray());
        }

        public static int Execute(SqlConnection connection, string sql)
        {
            using (var command = new SqlCommand(sql, connection))
            {
                return command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Server.Dispose();
            try
            {
                Directory.Delete(m_Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
