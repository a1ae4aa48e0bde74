// Stand-in for SQL Server: SqlBulkCopy's requests (sp_tablecollations_100, insert bulk and the
// bulk-load stream). See TdsServer.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    partial class TdsSession
    {
        string m_BulkTable;

        /// <summary>
        /// One row a column of the table: colid, name, tds_collation, collation_name.
        /// </summary>
        void TableCollations(string table, TokenWriter response)
        {
            var rows = new List<object[]>();
            // Only the last part of the name is looked up, so [db].[schema].[T] and T find the
            // same SQLite table; SQL Server also resolves the database and schema.
            foreach (KeyValuePair<string, string> column in Columns(TSql.NameParts(table).Last()))
            {
                bool text = column.Value.Contains("char") || column.Value.Contains("text");
                // Every char or text column reports the one Collation and a null collation name;
                // SQL Server reports each column's own collation along with its name.
                rows.Add(new object[] { rows.Count + 1, column.Key, text ? (object)Collation : DBNull.Value, DBNull.Value });
            }
            ResultSet.Write(response, new[] { "colid", "name", "tds_collation_28", "collation_28" },
                new[] { new TypeInfo { Type = 0x26, Length = 4 }, new TypeInfo { Type = 0xE7, Length = 256 },
                        new TypeInfo { Type = 0xA5, Length = 5 }, new TypeInfo { Type = 0xE7, Length = 256 } }, rows);
        }

        /// <summary>
        /// The table's columns and declared types, in order.
        /// </summary>
        List<KeyValuePair<string, string>> Columns(string table)
        {
            var columns = new List<KeyValuePair<string, string>>();
            using (var command = m_Db.CreateCommand())
            {
                command.CommandText = "SELECT name, type FROM pragma_table_info(@table)";
                command.Parameters.Add(new SqliteParameter("@table", table));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(new KeyValuePair<string, string>(reader.GetString(0), reader.GetString(1).ToLowerInvariant()));
                    }
                }
            }
            if (columns.Count == 0)
            {
                throw new TdsError(208, "Invalid object name '" + table + "'.");
            }
            return columns;
        }

        /// <summary>
        /// insert bulk T (...): the bulk-load message that follows goes into T.
        /// </summary>
        void InsertBulk(string statement)
        {
            string[] words = TSql.Words(statement, 3);
            m_BulkTable = TSql.NameParts(words[2]).Last();
        }

        /// <summary>
        /// The bulk-load stream: COLMETADATA, ROW tokens, DONE. Each row is inserted.
        /// </summary>
        void BulkLoad(byte[] message, TokenWriter response)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            var names = new List<string>();
            var types = new List<TypeInfo>();
            long count = 0;
            bool ownTransaction = !m_InTransaction;
            if (ownTransaction)
            {
                Execute("BEGIN");
            }
            try
            {
                while (reader.BaseStream.Position < message.Length)
                {
                    byte token = reader.ReadByte();
                    if (token == 0x81)
                    {
                        int columns = reader.ReadUInt16();
                        for (int i = 0; i < columns && columns != 0xFFFF; i++)
                        {
                            reader.ReadUInt32();
                            reader.ReadUInt16();
                            types.Add(TypeInfo.Read(reader));
                            names.Add(Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2)));
                        }
                    }
                    else if (token == 0xD1)
                    {
                        using (var command = m_Db.CreateCommand())
                        {
                            command.CommandText = "INSERT INTO [" + m_BulkTable.Replace("]", "]]") + "] (" + string.Join(", ", names.Select(n => "[" + n.Replace("]", "]]") + "]"))
                                + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@b" + i)) + ")";
                            for (int i = 0; i < types.Count; i++)
                            {
                                command.Parameters.Add(new SqliteParameter("@b" + i, ToSqlite(types[i].ReadValue(reader))));
                            }
                            command.ExecuteNonQuery();
                        }
                        count++;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            catch (SqliteException e)
            {
                if (ownTransaction)
                {
                    Execute("ROLLBACK");
                }
                response.Error(ErrorNumber(e), e.Message, m_Server.ServerName);
                response.Done(0xFD, DoneError, 0, 0);
                return;
            }
            if (ownTransaction)
            {
                Execute("COMMIT");
            }
            response.Done(0xFD, DoneCount, 0, count);
        }
    }
}
