/*
 * Tests BasicCalFile against a throwaway SQL Server database that holds an int-keyed table of
 * floats. Each test builds its own database through the shared StandIn fixture and wraps it in a
 * BasicCalFile found by FileName. Writes stay in memory until Update. A second BasicCalFile opened
 * on the same connection then shows what actually reached the table. The tests also pin the
 * add-row flags, event counts, copying, blanking, and how the table name is built from the family
 * settings.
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
    public class BasicCalFileTests
    {
        readonly StandIn m_StandIn;

        public BasicCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        /// <summary>
        /// Index is the primary key, so inserting an index twice fails with SQL Server error 2627,
        /// as the last test relies on. The value column name can be changed, and the family test
        /// uses "Hot".
        /// </summary>
        public static string CreateTable(string name, string valueColumn = "Value")
        {
            return "CREATE TABLE [" + name + "] ([Index] int NOT NULL PRIMARY KEY, [" + valueColumn + "] float NOT NULL)";
        }

        /// <summary>
        /// Each argument is one value tuple for the Amplitude table, such as "(1, 1.25)".
        /// </summary>
        SqlConnection Database(params string[] rows)
        {
            return m_StandIn.NewTable(CreateTable("Amplitude"), "Amplitude", rows);
        }

        /// <summary>
        /// Builds a new instance every time, so reads come from the database and not from another
        /// instance's cached rows. The tests use this to prove persistence.
        /// </summary>
        static BasicCalFile Cal(SqlConnection connection)
        {
            return new BasicCalFile { FileName = "Amplitude", DatabaseConnection = connection };
        }

        [Fact]
        public void GetValueGivesNaNAndTheIndexerThrowsForAMissingIndex()
        {
            using (var connection = Database("(1, 1.25)"))
            {
                var cal = Cal(connection);
                Assert.Equal(1.25, cal.GetValue(1));
                Assert.Equal(1.25, cal[1]);
                // A missing index gives NaN from GetValue. The indexer instead throws on both get
                // and set, so the indexer can never add a row.
                Assert.True(double.IsNaN(cal.GetValue(2)));
                Assert.Throws<IndexOutOfRangeException>(() => cal[2]);
                Assert.Throws<IndexOutOfRangeException>(() => cal[2] = 1.0);
            }
        }

        [Fact]
        public void SetValueAddsRowsOnlyWithAddRowAndUpdatePersistsThem()
        {
            using (var connection = Database("(1, 1.0)"))
            {
                var cal = Cal(connection);
                // Without the add flag a missing index is refused and false is returned. With the
                // flag the row is added. Once the row exists, later sets succeed without the flag.
                Assert.False(cal.SetValue(2, 2.0, false));
                Assert.True(cal.SetValue(2, 2.0, true));
                Assert.True(cal.SetValue(2, 2.5, false));
                // 0.1 + 0.2 is 0.30000000000000004 in double arithmetic, which checks that the
                // float column round-trips the exact bits.
                cal[1] = 0.1 + 0.2;
                Assert.Equal(2.5, cal[2]);
                // Before Update, Indices already lists the pending index 2, while GetTable still
                // reports only the stored index 1.
                Assert.Equal(new[] { 1, 2 }, cal.Indices.OrderBy(i => i));
                Assert.Equal(new[] { 1 }, cal.GetTable().Keys);

                cal.Update();

                var reread = Cal(connection);
                Assert.Equal(0.1 + 0.2, reread[1]);
                Assert.Equal(2.5, reread[2]);
                Assert.Equal(2, reread.GetTable().Count);
                // A second change to the same rows goes through the optimistic check again.
                cal[1] = 3.0;
                cal.Update();
                Assert.Equal(3.0, Cal(connection)[1]);
            }
        }

        [Fact]
        public void SetRangeWritesFromTheStartIndexAndReportsMissingRows()
        {
            using (var connection = Database("(10, 0)", "(11, 0)"))
            {
                var cal = Cal(connection);
                // Values are written from the start index in order: 1.0 goes to 10 and 2.0 to 11.
                // Row 12 does not exist and may not be added, so the call returns false and 12
                // stays NaN.
                Assert.False(cal.SetRange(10, 12, new[] { 1.0, 2.0, 3.0 }, false));
                Assert.Equal(2.0, cal[11]);
                Assert.True(double.IsNaN(cal.GetValue(12)));
                // With the add flag all three rows are written and the call returns true.
                Assert.True(cal.SetRange(10, 12, new[] { 4.0, 5.0, 6.0 }, true));
                cal.Update();
                Assert.Equal(new Dictionary<int, double> { { 10, 4.0 }, { 11, 5.0 }, { 12, 6.0 } }, Cal(connection).GetTable());
            }
        }

        [Fact]
        public void RefreshReloadsChangedRowsAndDropsPendingAdds()
        {
            using (var connection = Database("(1, 1.0)"))
            {
                var cal = Cal(connection);
                Assert.Equal(1.0, cal[1]);
                // Index 5 is only pending here and is never saved.
                cal.SetValue(5, 5.0, true);

                var other = Cal(connection);
                other[1] = 9.0;
                other.Update();
                // The other instance's saved change is not seen until cal reloads.
                Assert.Equal(1.0, cal[1]);

                // Refresh picks up 9.0 from the database and drops the pending index 5, leaving
                // only index 1.
                cal.Refresh();
                Assert.Equal(9.0, cal[1]);
                Assert.Equal(new[] { 1 }, cal.Indices);
            }
        }

        [Fact]
        public void ItemChangedReportsSetsAndDoNotifyReportsEveryRow()
        {
            using (var connection = Database("(1, 1.0)", "(2, 2.0)"))
            {
                var cal = Cal(connection);
                var changes = new List<KeyValuePair<int, double>>();
                cal.ItemChanged += (sender, e) => changes.Add(new KeyValuePair<int, double>(e.Index, e.Value));
                cal[1] = 1.5;
                cal.DoNotify();
                // One event comes from the indexer set. DoNotify then raises one event for each
                // row with its current value, so row 1 appears twice. 2.0 prints as "2".
                Assert.Equal(new[] { "1=1.5", "1=1.5", "2=2" }, changes.Select(c => c.Key + "=" + c.Value));
            }
        }

        [Fact]
        public void CopyFromDictionaryReplacesTheTable()
        {
            using (var connection = Database("(1, 1.0)", "(2, 2.0)"))
            {
                var cal = Cal(connection);
                cal.SetValue(7, 7.0, true);
                var notified = new List<int>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index);
                // The stored table becomes exactly {3, 4}. Rows 1 and 2 and the pending index 7
                // are all gone, and one event is raised for each new entry.
                cal.CopyFrom(new Dictionary<int, double> { { 3, 3.0 }, { 4, 4.0 } });
                Assert.Equal(new Dictionary<int, double> { { 3, 3.0 }, { 4, 4.0 } }, Cal(connection).GetTable());
                Assert.Equal(new[] { 3, 4 }, cal.Indices.OrderBy(i => i));
                Assert.Equal(new[] { 3, 4 }, notified.OrderBy(i => i));
            }
        }

        [Fact]
        public void CopyFromAnotherDatabaseReplacesTheRowsAndNotifies()
        {
            using (var master = Database("(1, 0.1)", "(2, 0.2)", "(3, 0.30000000000000004)"))
            using (var local = Database("(1, 9.0)", "(8, 8.0)"))
            {
                var cal = Cal(local);
                Assert.Equal(9.0, cal[1]);
                var notified = new List<int>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index);
                // Local rows 1 and 8 are replaced by the master's 1, 2 and 3. Row 3's literal
                // 0.30000000000000004 reads back equal to 0.1 + 0.2. Cal's in-memory values follow
                // the copy, so cal[1] becomes 0.1.
                cal.CopyFrom(master);
                Assert.Equal(new Dictionary<int, double> { { 1, 0.1 }, { 2, 0.2 }, { 3, 0.1 + 0.2 } }, Cal(local).GetTable());
                Assert.Equal(0.1, cal[1]);
                Assert.Equal(new[] { 1, 2, 3 }, notified.OrderBy(i => i));
            }
        }

        [Fact]
        public void BlankEmptiesTheTableAndRaisesBlanked()
        {
            using (var connection = Database("(1, 1.0)", "(2, 2.0)"))
            {
                var cal = Cal(connection);
                bool blanked = false;
                cal.Blanked += sender => blanked = true;
                cal.Blank();
                Assert.True(blanked);
                Assert.Empty(Cal(connection).Indices);
            }
        }

        [Fact]
        public void TheTableNameFollowsTheFamilyAndTheValueColumnIsChosen()
        {
            // The two family tables differ in their value column: PXA uses Value, MXA uses Hot.
            using (var connection = m_StandIn.NewDatabase(CreateTable("GainCal_PXA"), CreateTable("GainCal_MXA", "Hot"),
                "INSERT INTO [GainCal_PXA] VALUES (1, 1.0)", "INSERT INTO [GainCal_MXA] VALUES (1, 2.0)"))
            {
                var families = new List<string> { "PXA", "MXA" };
                // The table name is FileName + FileNameExtension + "_" + family, which gives
                // GainCal_PXA. UXA is not in FamilyList, yet this read returns the PXA table's
                // 1.0.
                var uxa = new BasicCalFile { FileName = "Gain", FileNameExtension = "Cal", FamilyList = families, CurrentFamily = "UXA", DatabaseConnection = connection };
                Assert.Equal(1.0, uxa[1]);
                var mxa = new BasicCalFile { FileName = "Gain", FileNameExtension = "Cal", FamilyList = families, CurrentFamily = "MXA", DefaultValueColumn = "Hot", DatabaseConnection = connection };
                Assert.Equal(2.0, mxa[1]);
                Assert.Equal("Hot", mxa.CurrentValueColumn);
                // Once the file has read its table, the family can no longer be changed.
                Assert.Throws<AlreadyInitializedException>(() => mxa.CurrentFamily = "PXA");
                var missing = new BasicCalFile { FileName = "Gain", FileNameExtension = "Cal", FamilyList = families, CurrentFamily = "EXA", DatabaseConnection = connection };
                // Neither the family nor a fallback matches, so the plain name is looked up.
                var error = Assert.ThrowsAny<Exception>(() => missing.GetValue(1)).GetBaseException();
                // GetBaseException unwraps any wrapping exceptions. The SQL error names the plain
                // GainCal table, with no family suffix.
                Assert.IsType<SqlException>(error);
                Assert.Contains("GainCal", error.Message);
            }
        }

        [Fact]
        public void AnIndexAddedTwiceFailsTheSecondUpdate()
        {
            using (var connection = Database())
            {
                var first = Cal(connection);
                var second = Cal(connection);
                // Both instances queue index 1 before either one saves.
                first.SetValue(1, 1.0, true);
                second.SetValue(1, 2.0, true);
                first.Update();
                // 2627 is SQL Server's primary-key violation. The first instance's value survives.
                var error = Assert.Throws<SqlException>(() => second.Update());
                Assert.Equal(2627, error.Number);
                Assert.Equal(1.0, Cal(connection)[1]);
            }
        }
    }
}
