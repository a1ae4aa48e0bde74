/*
 * Tests three cal files with string parts. StringCalFile has string keys in a column named by
 * IndexColumnName. StringValueCalFile has int indices and string values, and StringIndexedCalFile
 * has string keys and float values. Each class builds one table per test through NewTable and
 * follows one path: read, stage with the indexer, SetValue or SetRange, Update, reread, then
 * Refresh, DoNotify, CopyFrom and Blank. Several tests also check that a CopyFrom that throws
 * leaves the local table as it was.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Agilent.SAPhysics.AlignData.CalFiles;
using Xunit;

namespace AlignData.Tests
{
    [Collection("StandIn")]
    public class StringCalFileTests
    {
        readonly StandIn m_StandIn;

        public StringCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        SqlConnection Database(params string[] rows)
        {
            // The key column is named Key rather than Index, which is why Cal sets
            // IndexColumnName.
            return m_StandIn.NewTable("CREATE TABLE [Names] ([Key] varchar(500) NOT NULL PRIMARY KEY, [Value] varchar(500) NULL)", "Names", rows);
        }

        static StringCalFile Cal(SqlConnection connection)
        {
            return new StringCalFile { FileName = "Names", IndexColumnName = "Key", DatabaseConnection = connection };
        }

        [Fact]
        public void KeysAreReadSetAddedAndWritten()
        {
            using (var connection = Database("('a', 'alpha')", "('n', NULL)"))
            {
                var cal = Cal(connection);
                Assert.Equal("alpha", cal["a"]);
                // GetValue answers null for a missing key instead of throwing.
                Assert.Null(cal.GetValue("missing"));
                Assert.Throws<IndexOutOfRangeException>(() => cal["missing"]);
                // "n" exists but holds NULL, and the indexer throws for it just as for a missing
                // key.
                Assert.Throws<IndexOutOfRangeException>(() => cal["n"]);
                // The setter does not add keys; SetValue with the add flag does.
                Assert.Throws<IndexOutOfRangeException>(() => cal["b"] = "beta");

                var changes = new List<string>();
                cal.ItemChanged += (sender, e) => changes.Add(e.Index);
                Assert.True(cal.SetValue("b", "beta", true));
                cal["a"] = "ALPHA";
                // Indices already lists the staged "b" and keeps "n" despite its NULL value, while
                // GetTable's keys are still the stored "a" and "n".
                Assert.Equal(new[] { "a", "b", "n" }, cal.Indices.OrderBy(k => k));
                Assert.Equal(new[] { "a", "n" }, cal.GetTable().Keys.OrderBy(k => k));
                cal.Update();

                var reread = Cal(connection);
                Assert.Equal("ALPHA", reread["a"]);
                Assert.Equal("beta", reread["b"]);
                // The add came before the indexer set, so "b" is reported before "a".
                Assert.Equal(new[] { "b", "a" }, changes);
            }
        }

        [Fact]
        public void RefreshDoNotifyCopyFromAndBlank()
        {
            using (var master = Database("('m', 'master')"))
            using (var local = Database("('l', 'local')"))
            {
                var cal = Cal(local);
                Assert.Equal("local", cal["l"]);
                var other = Cal(local);
                other["l"] = "changed";
                other.Update();
                // Refresh rereads the row the other instance saved.
                cal.Refresh();
                Assert.Equal("changed", cal["l"]);

                var notified = new List<string>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index + "=" + e.Value);
                cal.DoNotify();
                cal.CopyFrom(new Dictionary<string, string> { { "d", "dict" } });
                Assert.Equal("dict", Cal(local)["d"]);
                // This copy replaces the rows the dictionary copy wrote, leaving only "m".
                cal.CopyFrom(master);
                Assert.Equal(new[] { "m" }, Cal(local).Indices);
                // "l=changed" comes from DoNotify, then one event from each copy.
                Assert.Equal(new[] { "l=changed", "d=dict", "m=master" }, notified);
                // A copy that fails part way leaves the table as it was.
                using (var empty = m_StandIn.NewDatabase())
                {
                    // The fresh database has no Names table, so the copy from it throws.
                    Assert.ThrowsAny<Exception>(() => cal.CopyFrom(empty));
                }
                Assert.Equal(new[] { "m" }, Cal(local).Indices);

                cal.Blank();
                Assert.Empty(Cal(local).Indices);
            }

            // Value is NOT NULL here, so a dictionary holding a null value cannot be written.
            using (var strict = m_StandIn.NewTable("CREATE TABLE [Names] ([Key] varchar(500) NOT NULL PRIMARY KEY, [Value] varchar(500) NOT NULL)", "Names", "('k', 'kept')"))
            {
                Assert.ThrowsAny<Exception>(() => Cal(strict).CopyFrom(new Dictionary<string, string> { { "x", null } }));
                // The failed dictionary copy leaves the stored "k" row in place.
                Assert.Equal("kept", Cal(strict)["k"]);
            }
        }
    }

    [Collection("StandIn")]
    public class StringValueCalFileTests
    {
        readonly StandIn m_StandIn;

        public StringValueCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        SqlConnection Database(params string[] rows)
        {
            return m_StandIn.NewTable("CREATE TABLE [Labels] ([Index] int NOT NULL PRIMARY KEY, [Value] varchar(500) NULL)", "Labels", rows);
        }

        static StringValueCalFile Cal(SqlConnection connection)
        {
            return new StringValueCalFile { FileName = "Labels", DatabaseConnection = connection };
        }

        [Fact]
        public void ValuesAreReadSetRangedAndWritten()
        {
            using (var connection = Database("(1, 'one')", "(2, 'two')"))
            {
                var cal = Cal(connection);
                Assert.Equal("one", cal[1]);
                // A missing index reads as null through GetValue, while the indexer throws.
                Assert.Null(cal.GetValue(3));
                Assert.Throws<IndexOutOfRangeException>(() => cal[3]);
                Assert.False(cal.SetValue(3, "three", false));
                Assert.True(cal.SetValue(3, "three", true));
                // The range is indices 1 through 5 inclusive. Indices 1, 2 and the staged 3 take
                // the new values; the missing 4 and 5 are skipped and false is returned.
                Assert.False(cal.SetRange(1, 5, new[] { "uno", "dos", "tres", "quatro", "cinco" }, false));
                // With adding on, the two values go to indices 4 and 5.
                Assert.True(cal.SetRange(4, 5, new[] { "quatro", "cinco" }, true));
                Assert.Equal(new[] { 1, 2, 3, 4, 5 }, cal.Indices.OrderBy(i => i));
                cal.Update();
                // The reread shows the first SetRange's writes to 1, 2 and 3 survived its false
                // result.
                Assert.Equal(new Dictionary<int, string> { { 1, "uno" }, { 2, "dos" }, { 3, "tres" }, { 4, "quatro" }, { 5, "cinco" } }, Cal(connection).GetTable());
            }
        }

        [Fact]
        public void RefreshDoNotifyCopyFromAndBlank()
        {
            using (var master = Database("(7, 'seven')"))
            using (var local = Database("(1, 'one')"))
            {
                var cal = Cal(local);
                Assert.Equal("one", cal[1]);
                var other = Cal(local);
                other[1] = "uno";
                other.Update();
                cal.Refresh();
                Assert.Equal("uno", cal[1]);

                var notified = new List<string>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index + "=" + e.Value);
                cal.DoNotify();
                cal.CopyFrom(new Dictionary<int, string> { { 2, "two" } });
                Assert.Equal("two", Cal(local)[2]);
                cal.CopyFrom(master);
                Assert.Equal(new[] { 7 }, Cal(local).Indices);
                // DoNotify gives "1=uno", then one event per copy in call order.
                Assert.Equal(new[] { "1=uno", "2=two", "7=seven" }, notified);

                cal.Blank();
                Assert.Empty(Cal(local).Indices);
            }
        }
    }

    [Collection("StandIn")]
    public class StringIndexedCalFileTests
    {
        readonly StandIn m_StandIn;

        public StringIndexedCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        SqlConnection Database(params string[] rows)
        {
            return m_StandIn.NewTable("CREATE TABLE [Ports] ([Index] varchar(max) NOT NULL PRIMARY KEY, [Value] float NOT NULL)", "Ports", rows);
        }

        static StringIndexedCalFile Cal(SqlConnection connection)
        {
            return new StringIndexedCalFile { FileName = "Ports", DatabaseConnection = connection };
        }

        [Fact]
        public void ValuesAreReadSetAddedAndWritten()
        {
            using (var connection = Database("('RF', 1.5)"))
            {
                var cal = Cal(connection);
                Assert.Equal(1.5, cal.GetValue("RF"));
                // A missing key reads as NaN rather than throwing.
                Assert.True(double.IsNaN(cal.GetValue("IF")));
                Assert.False(cal.SetValue("IF", 2.5, false));
                Assert.True(cal.SetValue("IF", 2.5, true));
                // Updating an existing key succeeds even with adding off.
                Assert.True(cal.SetValue("RF", 0.1 + 0.2, false));
                Assert.Equal(new[] { "IF", "RF" }, cal.Indices.OrderBy(k => k));
                cal.Update();
                var reread = Cal(connection);
                Assert.Equal(2.5, reread.GetValue("IF"));
                // 0.1 + 0.2 is 0.30000000000000004, not 0.3, and this checks the float column
                // returns exactly that double.
                Assert.Equal(0.1 + 0.2, reread.GetValue("RF"));
            }
        }

        [Fact]
        public void RefreshDoNotifyCopyFromAndBlank()
        {
            using (var master = Database("('EXT', 7.0)"))
            using (var local = Database("('RF', 1.0)"))
            {
                var cal = Cal(local);
                Assert.Equal(1.0, cal.GetValue("RF"));
                var other = Cal(local);
                // The return value is not checked here; RF exists, so adding is not needed.
                other.SetValue("RF", 2.0, false);
                other.Update();
                cal.Refresh();
                Assert.Equal(2.0, cal.GetValue("RF"));

                var notified = new List<string>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index + "=" + e.Value);
                cal.DoNotify();
                cal.CopyFrom(master);
                Assert.Equal(new[] { "EXT" }, Cal(local).Indices);
                Assert.Equal(7.0, cal.GetValue("EXT"));
                // The doubles 2.0 and 7.0 format as "2" and "7" in the event strings.
                Assert.Equal(new[] { "RF=2", "EXT=7" }, notified);
                using (var empty = m_StandIn.NewDatabase())
                {
                    // A database without the Ports table makes the copy throw; the check after it
                    // shows local still holds "EXT".
                    Assert.ThrowsAny<Exception>(() => cal.CopyFrom(empty));
                }
                Assert.Equal(new[] { "EXT" }, Cal(local).Indices);

                cal.Blank();
                Assert.Empty(Cal(local).Indices);
            }
        }
    }
}
