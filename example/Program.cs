/*
 * Creates the ExampleAmplitude table when it is missing, sets four values through one BasicCalFile
 * and calls Update, then opens a second BasicCalFile on the same table name and prints each of its
 * indices with its value. Both cal files use the one open SqlConnection, so the table check, the
 * write and the read run on it in that order.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using Agilent.SAPhysics.AlignData.CalFiles;

namespace AlignData.Example
{
    /// <summary>
    /// Writes a few values into a Basic cal table and reads them back through a new cal file.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // An AlignData entry must be in the application's configuration; without it the
            // indexer gives null and reading ConnectionString throws.
            string connectionString = ConfigurationManager.ConnectionStrings["AlignData"].ConnectionString;
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                var exists = new SqlCommand("SELECT OBJECT_ID(@name)", connection);
                exists.Parameters.AddWithValue("@name", "ExampleAmplitude");
                // OBJECT_ID gives NULL for an unknown name, which ExecuteScalar returns as
                // DBNull.Value.
                if (exists.ExecuteScalar() is DBNull)
                {
                    new SqlCommand("CREATE TABLE [ExampleAmplitude] ([Index] int NOT NULL PRIMARY KEY, [Value] float NOT NULL)", connection).ExecuteNonQuery();
                }

                var writer = new BasicCalFile { FileName = "ExampleAmplitude", DatabaseConnection = connection };
                for (int index = 0; index < 4; index++)
                {
                    // Index 0 to 3 gets 0.0, 0.25, 0.5 and 0.75.
                    writer.SetValue(index, 0.25 * index, true);
                }
                writer.Update();

                var reader = new BasicCalFile { FileName = "ExampleAmplitude", DatabaseConnection = connection };
                foreach (int index in reader.Indices)
                {
                    Console.WriteLine("ExampleAmplitude[" + index + "] = " + reader[index]);
                }
            }
        }
    }
}
