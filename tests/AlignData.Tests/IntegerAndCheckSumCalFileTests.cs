/*
 * Tests IntegerCalFile and CheckSumCalFile, each against a fresh database made through the shared
 * StandIn fixture. Each class's Database helper turns SQL value tuples into rows of one table, and
 * Cal opens a cal file on that table by its FileName. Every test follows one path: read through
 * the indexer, GetValue or GetRow, then stage changes with the indexer, SetValue, SetRange or
 * SetRow, then call Update. A second instance on the same connection then shows what reached the
 * table. Refresh, DoNotify, CopyFrom and Blank are checked for their effect on the stored rows and
 * on ItemChanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Agilent.SAPhysics.AlignData.CalFiles;
using Xunit;

namespace AlignData.Tests
{
    /// <summary>
    /// Joining the "StandIn" collection makes xUnit pass the one shared StandIn fixture to the
    /// constructor and keeps these tests from running in parallel with other classes in that
    /// collection.
    /// </summary>
    [Collection("StandIn")]
    public class IntegerCalFileTests
    {
        readonly StandIn m_StandIn;

        public IntegerCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        /// <summary>
        /// Each string in rows is inserted as written, so "(1, 7)" becomes index 1 with value 7.
        /// Index is the primary key, so a repeated index makes the setup fail.
        /// </summary>
        SqlConnection Database(params string[] rows)
        {
            return m_StandIn.NewTable("CREATE TABLE [Steps] ([Index] int NOT NULL PRIMARY KEY, [Value] int NOT NULL)", "Steps", rows);
        }

        /// <summary>
        /// A new instance on the same connection reads the table again. The tests use this to tell
        /// what Update or CopyFrom wrote apart from what one instance holds in memory.
        /// </summary>
        static IntegerCalFile Cal(SqlConnection connection)
        {
            return new IntegerCalFile { FileName = "Steps", DatabaseConnection = connection };
        }

        [Fact]
        public void MissingIndexReadsAsInvalidIntegerAndTheIndexerThrows()
        {
            using (var connection = Database("(1, 7)"))
            {
                var cal = Cal(connection);
                Assert.Equal(7, cal[1]);
                // GetValue reports a missing index with the InvalidInteger value, while the
                // indexer throws for it on both read and write, so the setter cannot add rows.
                Assert.Equal(IntegerCalFile.InvalidInteger, cal.GetValue(2));
                Assert.Throws<IndexOutOfRangeException>(() => cal[2]);
                Assert.Throws<IndexOutOfRangeException>(() => cal[2] = 3);
            }
        }

        [Fact]
        public void SetValueAndSetRangeStagePendingRowsThatUpdateWrites()
        {
            using (var connection = Database("(1, 1)", "(2, 2)"))
            {
                var cal = Cal(connection);
                var changes = new List<string>();
                cal.ItemChanged += (sender, e) => changes.Add(e.Index + "=" + e.Value);
                // With the add flag false, the missing index 5 is refused and false is returned;
                // only with true is it staged.
                Assert.False(cal.SetValue(5, 5, false));
                Assert.True(cal.SetValue(5, 5, true));
                cal[1] = 10;
                // SetRange covers indices 2 through 3 inclusive. With adding off it still writes
                // 20 to the existing index 2, skips the missing 3 and returns false, as the "2=20"
                // event below shows.
                Assert.False(cal.SetRange(2, 3, new[] { 20, 30 }, false));
                Assert.True(cal.SetRange(3, 3, new[] { 30 }, true));
                Assert.Equal(new[] { 1, 2, 3, 5 }, cal.Indices.OrderBy(i => i));
                // Indices already includes the staged 3 and 5, while the keys of GetTable stay at
                // the stored 1 and 2 until Update.
                Assert.Equal(new[] { 1, 2 }, cal.GetTable().Keys.OrderBy(i => i));
                // One event is raised per value actually set, in call order; the refused SetValue
                // raised none.
                Assert.Equal(new[] { "5=5", "1=10", "2=20", "3=30" }, changes);

                cal.Update();
                Assert.Equal(new Dictionary<int, int> { { 1, 10 }, { 2, 20 }, { 3, 30 }, { 5, 5 } }, Cal(connection).GetTable());
            }
        }

        [Fact]
        public void RefreshDoNotifyAndCopyFromDictionary()
        {
            using (var connection = Database("(1, 1)"))
            {
                var cal = Cal(connection);
                Assert.Equal(1, cal[1]);
                var other = Cal(connection);
                other[1] = 2;
                other.Update();
                // Index 9 is staged but never written, so the Refresh below drops it while
                // rereading the value 2 saved by the other instance.
                cal.SetValue(9, 9, true);
                cal.Refresh();
                Assert.Equal(2, cal[1]);
                Assert.Equal(new[] { 1 }, cal.Indices);

                var notified = new List<int>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index);
                // DoNotify raises ItemChanged for each current index, here only 1.
                cal.DoNotify();
                Assert.Equal(new[] { 1 }, notified);

                // Copying a dictionary replaces the table contents without a separate Update. Row
                // 1 is gone, and events for 4 and 6 join the earlier 1.
                cal.CopyFrom(new Dictionary<int, int> { { 4, 40 }, { 6, 60 } });
                Assert.Equal(new Dictionary<int, int> { { 4, 40 }, { 6, 60 } }, Cal(connection).GetTable());
                Assert.Equal(new[] { 1, 4, 6 }, notified.OrderBy(i => i));
            }
        }

        [Fact]
        public void CopyFromAnotherDatabaseAndBlank()
        {
            using (var master = Database("(1, 100)", "(2, 200)"))
            using (var local = Database("(3, 3)"))
            {
                var cal = Cal(local);
                Assert.Equal(3, cal[3]);
                var notified = new List<int>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Value);
                // Copying from another connection replaces local's row 3 with master's rows and
                // raises an event per copied value.
                cal.CopyFrom(master);
                Assert.Equal(new Dictionary<int, int> { { 1, 100 }, { 2, 200 } }, Cal(local).GetTable());
                Assert.Equal(new[] { 100, 200 }, notified.OrderBy(i => i));

                // Blank empties the table on this instance's connection only; master keeps its two
                // rows.
                cal.Blank();
                Assert.Empty(Cal(local).Indices);
                Assert.Equal(2, Cal(master).Indices.Count);
            }
        }
    }

    [Collection("StandIn")]
    public class CheckSumCalFileTests
    {
        readonly StandIn m_StandIn;

        public CheckSumCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        SqlConnection Database(params string[] rows)
        {
            // SerialNumber and CheckSum are nullable, so a row can exist with both empty.
            return m_StandIn.NewTable("CREATE TABLE [Sums] ([CalIndex] int NOT NULL PRIMARY KEY, [SerialNumber] varchar(500) NULL, [CheckSum] varchar(500) NULL)", "Sums", rows);
        }

        static CheckSumCalFile Cal(SqlConnection connection)
        {
            return new CheckSumCalFile { FileName = "Sums", DatabaseConnection = connection };
        }

        [Fact]
        public void RowsAreReadSetAddedAndWrittenWithNullsKept()
        {
            using (var connection = Database("(1, 'SN1', 'AB12')", "(2, NULL, NULL)"))
            {
                var cal = Cal(connection);
                Assert.Equal("AB12", cal[1].CheckSum);
                // RowFound tells a stored all-NULL row (2) apart from an absent one (3). GetRow
                // does not throw for a missing index; the indexer does.
                Assert.True(cal.GetRow(2).RowFound);
                Assert.Null(cal.GetRow(2).SerialNumber);
                Assert.False(cal.GetRow(3).RowFound);
                Assert.Throws<IndexOutOfRangeException>(() => cal[3]);
                Assert.Throws<IndexOutOfRangeException>(() => cal[3] = new CheckSumCalFile.CalRow("x", "y"));

                var changes = new List<int>();
                cal.ItemChanged += (sender, e) => changes.Add(e.Index);
                // The null written over SN1 is kept through Update, as the reread below shows.
                cal[1] = new CheckSumCalFile.CalRow(null, "CD34");
                Assert.False(cal.SetRow(3, new CheckSumCalFile.CalRow("SN3", "EF56"), false));
                Assert.True(cal.SetRow(3, new CheckSumCalFile.CalRow("SN3", "EF56"), true));
                Assert.Equal("SN3", cal[3].SerialNumber);
                Assert.Equal(new[] { 1, 3 }, changes);
                cal.Update();

                var reread = Cal(connection);
                Assert.Equal(new[] { 1, 2, 3 }, reread.Indices.OrderBy(i => i));
                Assert.Null(reread[1].SerialNumber);
                Assert.Equal("CD34", reread[1].CheckSum);
                Assert.Equal("EF56", reread.GetTable()[3].CheckSum);
            }
        }

        [Fact]
        public void RefreshDoNotifyCopyFromAndBlank()
        {
            using (var master = Database("(5, 'M5', 'C5')"))
            using (var local = Database("(1, 'L1', 'C1')"))
            {
                var cal = Cal(local);
                Assert.Equal("L1", cal[1].SerialNumber);
                var other = Cal(local);
                other[1] = new CheckSumCalFile.CalRow("L1b", "C1b");
                other.Update();
                cal.Refresh();
                Assert.Equal("L1b", cal[1].SerialNumber);

                var notified = new List<string>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index + ":" + e.Value.SerialNumber);
                cal.DoNotify();
                Assert.Equal(new[] { "1:L1b" }, notified);

                cal.CopyFrom(master);
                Assert.Equal(new[] { 5 }, Cal(local).Indices);
                Assert.Equal("C5", cal[5].CheckSum);
                // Only the last event is checked: the copy's event for 5 follows DoNotify's
                // "1:L1b".
                Assert.Equal("5:M5", notified.Last());

                cal.Blank();
                Assert.Empty(Cal(local).Indices);
            }
        }
    }
}
