/*
 * Tests calibration files that map fixed database tables onto rows. Each test builds a throwaway
 * SQL database from a script, reads through one instance and often writes through another, then
 * rereads through a fresh instance to prove the database changed. The IF-path parameter file joins
 * four tables: a pair of indexed values shared by every path, one row of scalars per path, and
 * per-path lists of frequencies and electronic attenuations. The frequency-keyed files follow the
 * same read, write, refresh, notify, copy and blank sequence, and add lookups by frequency and
 * band.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Agilent.SAPhysics.AlignData.CalFiles;
using Xunit;
using IFPath = Agilent.SAPhysics.AlignData.CalFiles.LONullingParametersCalFile.IFPath;
using ParameterSet = Agilent.SAPhysics.AlignData.CalFiles.LONullingParametersCalFile.ParameterSet;

namespace AlignData.Tests
{
    /// <summary>
    /// xUnit runs the classes of the StandIn collection one at a time and hands each the same
    /// StandIn instance through its constructor, so tests sharing that fixture never run
    /// concurrently.
    /// </summary>
    [Collection("StandIn")]
    public class LONullingParametersCalFileTests
    {
        /// <summary>
        /// The script gives one IF path, 2, with two frequencies and one attenuation. The shared
        /// parameter table holds 9 under Index 1 and 3.7 under Index 2, and the tests expect
        /// DacRange to read as 3. Other tests append statements to this array to vary the data.
        /// </summary>
        static readonly string[] Tables =
        {
            "CREATE TABLE [LONullingAlignmentParameters] ([Index] int NOT NULL PRIMARY KEY, [Value] float NOT NULL)",
            "CREATE TABLE [LONullingAlignmentExtendedParameters] ([IFPath] int NOT NULL PRIMARY KEY, [AcquisitionTime] float NOT NULL, [IFBW] int NOT NULL, [IFAttenuation] float NOT NULL, [NullOffset] float NOT NULL)",
            "CREATE TABLE [LONullingAlignmentFrequencies] ([Index] int NOT NULL PRIMARY KEY, [IFPath] int NOT NULL, [Frequency] float NOT NULL)",
            "CREATE TABLE [LONullingAlignmentEAttens] ([Index] int NOT NULL PRIMARY KEY, [IFPath] int NOT NULL, [EAtten] int NOT NULL)",
            "INSERT INTO [LONullingAlignmentParameters] VALUES (1, 9), (2, 3.7)",
            "INSERT INTO [LONullingAlignmentExtendedParameters] VALUES (2, 0.5, 100, 6, 0.25)",
            "INSERT INTO [LONullingAlignmentFrequencies] VALUES (1, 2, 1e9), (2, 2, 2e9)",
            "INSERT INTO [LONullingAlignmentEAttens] VALUES (1, 2, 10)",
        };

        readonly StandIn m_StandIn;

        public LONullingParametersCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
            // Parameter sets of earlier tests, held weakly by the class, are not to reach this one.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Each call makes a separate instance on the given connection; tests use a fresh one to
        /// reread what was written.
        /// </summary>
        static LONullingParametersCalFile Cal(SqlConnection connection)
        {
            return new LONullingParametersCalFile { DatabaseConnection = connection };
        }

        [Fact]
        public void ParameterSetsAreReadByIndexAndByIFPath()
        {
            using (var connection = m_StandIn.NewDatabase(Tables))
            {
                var cal = Cal(connection);
                // Reading by IF path combines all four tables: IFBW, time, attenuation and offset
                // come from the per-path row, DacRange comes from the shared table, and the two
                // lists come from rows whose IFPath is 2.
                ParameterSet set = cal[IFPath.Aif40];
                Assert.Equal(IFPath.Aif40, set.IFPath);
                Assert.Equal(3, set.DacRange);
                Assert.Equal(100, set.AlignIFBW);
                Assert.Equal(0.5, set.AcquisitionTime);
                Assert.Equal(6.0, set.IFAttenuation);
                Assert.Equal(0.25, set.NullOffset);
                // Frequencies are sorted before comparing because the order of the list is not
                // asserted.
                Assert.Equal(new[] { 1e9, 2e9 }, set.AlignFrequencies.OrderBy(f => f));
                Assert.Equal(new[] { 10 }, set.AlignEAttens);
                // Aif40 is IF path 2, so the int indexer reaches the same row as the enum indexer.
                Assert.Equal(100, cal[2].AlignIFBW);
                // GetRow reports a missing path through RowFound rather than throwing, whereas the
                // indexer throws IndexOutOfRangeException for path 1. Indices lists only the paths
                // that have a per-path row.
                Assert.False(cal.GetRow(IFPath.Narrowband).RowFound);
                Assert.Throws<IndexOutOfRangeException>(() => cal[1]);
                Assert.Equal(new[] { 2 }, cal.Indices);
            }
        }

        [Fact]
        public void SetRowWritesEveryValueBackOnUpdate()
        {
            using (var connection = m_StandIn.NewDatabase(Tables))
            {
                var reader = Cal(connection);
                // The set is edited through one instance and written through another, so the
                // written values come from the set passed to SetRow.
                ParameterSet set = reader.GetRow(2);
                set.AlignIFBW = 200;
                set.NullOffset = -1.5;
                set.DacRange = 5;
                set.AlignFrequencies = new List<double> { 2e9, 3e9, 4e9 };
                set.AlignEAttens = new List<int> { 12, 14 };

                var cal = Cal(connection);
                var changes = new List<IFPath>();
                // The handler is attached before both SetRow calls, so the single Aif40 event
                // expected later shows that the refused SetRow to path 3 raises nothing.
                cal.ItemChanged += (sender, e) => changes.Add(e.ChangedRow.IFPath);
                Assert.True(cal.SetRow(2, set, false));
                // With insert false, SetRow returns false for a path that has no row instead of
                // adding one.
                Assert.False(cal.SetRow(3, set, false));
                // Changes reach the database only at Update; the reread shows the new
                // three-frequency and two-attenuation lists in place of the old ones.
                cal.Update();

                ParameterSet reread = Cal(connection)[IFPath.Aif40];
                Assert.Equal(200, reread.AlignIFBW);
                Assert.Equal(-1.5, reread.NullOffset);
                Assert.Equal(5, reread.DacRange);
                Assert.Equal(new[] { 2e9, 3e9, 4e9 }, reread.AlignFrequencies.OrderBy(f => f));
                Assert.Equal(new[] { 12, 14 }, reread.AlignEAttens.OrderBy(a => a));
                Assert.Equal(new[] { "Aif40" }, changes.Select(p => p.ToString()));

                var byPath = Cal(connection);
                reread.AcquisitionTime = 0.75;
                byPath[IFPath.Aif40] = reread;
                // The enum indexer's setter throws for a path with no row, with a message starting
                // "Lookup was not found".
                var missing = Assert.Throws<IndexOutOfRangeException>(() => byPath[IFPath.Aif255] = reread);
                Assert.StartsWith("Lookup was not found", missing.Message);
                byPath.Update();
                // The 0.75 written through the Aif40 indexer reads back under index 2.
                Assert.Equal(0.75, Cal(connection)[2].AcquisitionTime);
            }
        }

        [Fact]
        public void ANewIFPathIsInsertedByUpdate()
        {
            using (var connection = m_StandIn.NewDatabase(Tables))
            {
                var cal = Cal(connection);
                // ParameterSet.Empty serves as the base for a path that is not yet in the
                // database.
                ParameterSet set = ParameterSet.Empty;
                set.DacRange = 3;
                set.AlignIFBW = 50;
                set.NullOffset = 0.125;
                set.AlignFrequencies = new List<double> { 5e9 };
                set.AlignEAttens = new List<int> { 4, 8 };
                // With insert true, SetRow adds Aif140, which casts to 3. Indices already shows
                // {2, 3} before Update, so the new key is visible in memory first.
                Assert.True(cal.SetRow((int)IFPath.Aif140, set, true));
                Assert.Equal(new[] { 2, 3 }, cal.Indices.OrderBy(i => i));
                cal.Update();

                var reread = Cal(connection);
                Assert.Equal(new[] { 2, 3 }, reread.Indices.OrderBy(i => i));
                Assert.Equal(50, reread[IFPath.Aif140].AlignIFBW);
                Assert.Equal(0.125, reread[IFPath.Aif140].NullOffset);
                Assert.Equal(new[] { 5e9 }, reread[IFPath.Aif140].AlignFrequencies);
                Assert.Equal(new[] { 4, 8 }, reread[IFPath.Aif140].AlignEAttens.OrderBy(a => a));
                // Writing path 3's lists leaves path 2's two frequencies untouched.
                Assert.Equal(new[] { 1e9, 2e9 }, reread[IFPath.Aif40].AlignFrequencies.OrderBy(f => f));
            }
        }

        [Fact]
        public void RefreshDoNotifyCopyFromAndBlank()
        {
            // The master database adds path 1 (Narrowband) with one frequency, 7e9, so CopyFrom
            // has a row the local database lacks.
            using (var master = m_StandIn.NewDatabase(Tables.Concat(new[] { "INSERT INTO [LONullingAlignmentExtendedParameters] VALUES (1, 1, 1, 1, 1)",
                "INSERT INTO [LONullingAlignmentFrequencies] VALUES (3, 1, 7e9)" }).ToArray()))
            using (var local = m_StandIn.NewDatabase(Tables))
            {
                var cal = Cal(local);
                // Both sets are taken before the direct SQL change. Refresh must then update set
                // in place, while empty, for a path with no row, stays not found.
                ParameterSet empty = cal.GetRow(IFPath.Aif255);
                ParameterSet set = cal[IFPath.Aif40];
                // The IFBW change bypasses the calibration file, so only Refresh can bring 300
                // into the set already held.
                StandIn.Execute(local, "UPDATE [LONullingAlignmentExtendedParameters] SET [IFBW] = 300");
                cal.Refresh();
                Assert.False(empty.RowFound);
                Assert.Equal(300, set.AlignIFBW);

                var notified = new List<IFPath>();
                cal.ItemChanged += (sender, e) => notified.Add(e.ChangedRow.IFPath);
                // Three events are expected: Aif40 from DoNotify over the one local path, then
                // Aif40 and Narrowband for the two master paths that CopyFrom brings over. The
                // names are sorted because event order is not asserted.
                cal.DoNotify();
                cal.CopyFrom(master);
                Assert.Equal("Aif40,Aif40,Narrowband", string.Join(",", notified.OrderBy(p => p.ToString())));
                // After CopyFrom, the local database holds the master's Narrowband frequency.
                Assert.Equal(new[] { 7e9 }, Cal(local)[IFPath.Narrowband].AlignFrequencies);

                // Blank empties the per-path table and the frequency table too; the frequency
                // table is checked by counting its rows with plain SQL.
                cal.Blank();
                Assert.Empty(Cal(local).Indices);
                Assert.Equal(0, new SqlCommand("SELECT COUNT(*) FROM [LONullingAlignmentFrequencies]", local).ExecuteScalar());
            }
        }

        [Fact]
        public void UpdateAndRefreshReachOnlyTheSetsOfTheirOwnDatabase()
        {
            // Database a differs from b in every value that is read: IFBW 999, both shared
            // parameters 9, and no frequencies.
            using (var a = m_StandIn.NewDatabase(Tables.Concat(new[] { "UPDATE [LONullingAlignmentExtendedParameters] SET [IFBW] = 999",
                "UPDATE [LONullingAlignmentParameters] SET [Value] = 9", "DELETE FROM [LONullingAlignmentFrequencies]" }).ToArray()))
            using (var b = m_StandIn.NewDatabase(Tables))
            {
                // A set from a stays alive while calB updates and refreshes; the asserts show that
                // neither operation writes it into b nor refreshes it from b.
                ParameterSet fromA = Cal(a)[IFPath.Aif40];
                var calB = Cal(b);
                ParameterSet fromB = calB[IFPath.Aif40];
                // Update with no edits must leave b as it was loaded: IFBW 100, DacRange 3 and two
                // frequencies, not a's 999 and 9.
                calB.Update();
                ParameterSet reread = Cal(b)[IFPath.Aif40];
                Assert.Equal(100, reread.AlignIFBW);
                Assert.Equal(3, reread.DacRange);
                Assert.Equal(2, reread.AlignFrequencies.Count);

                StandIn.Execute(b, "UPDATE [LONullingAlignmentExtendedParameters] SET [IFBW] = 300");
                // Refresh brings b's new 300 into fromB, while fromA keeps a's 999, 9 and empty
                // frequency list.
                calB.Refresh();
                Assert.Equal(300, fromB.AlignIFBW);
                Assert.Equal(999, fromA.AlignIFBW);
                Assert.Equal(9, fromA.DacRange);
                Assert.Empty(fromA.AlignFrequencies);
            }
        }

        [Fact]
        public void UpdateAsFirstCallKeepsTheOneChangedDacRange()
        {
            // Paths 1 and 4 are added so that three sets exist, each carrying the shared DacRange
            // 3.
            using (var connection = m_StandIn.NewDatabase(Tables.Concat(new[] { "INSERT INTO [LONullingAlignmentExtendedParameters] VALUES (1, 1, 1, 1, 1), (4, 1, 1, 1, 1)" }).ToArray()))
            {
                var reader = Cal(connection);
                ParameterSet first = reader[IFPath.Narrowband];
                ParameterSet changed = reader[IFPath.Aif255];
                ParameterSet last = reader[IFPath.Aif40];
                // Only the Aif255 set changes DacRange. The first and last sets still hold 3, and
                // Update must keep 12 rather than let an unchanged set overwrite it.
                changed.DacRange = 12;
                last.AlignIFBW = 150;
                // A new instance, not the reader, performs Update, so edits to sets read through
                // another instance are written too.
                Cal(connection).Update();
                // KeepAlive keeps all three sets reachable until after Update; since the class
                // holds sets weakly, a collected set's edit could otherwise be missed.
                GC.KeepAlive(new[] { first, changed, last });

                ParameterSet reread = Cal(connection)[IFPath.Aif40];
                // The 12 set through Aif255 reads back on Aif40 because DacRange lives in the
                // shared table.
                Assert.Equal(12, reread.DacRange);
                Assert.Equal(150, reread.AlignIFBW);
            }
        }
    }

    [Collection("StandIn")]
    public class FrequencyTableCalFileTests
    {
        /// <summary>
        /// Rows are keyed by Index and Band together. The local data puts index 1 in band 1 and
        /// index 2 in band 2, both at 5e9.
        /// </summary>
        const string DoublyTable = "CREATE TABLE [YtfDoublyFlatnessValues] ([Index] int NOT NULL, [AlignmentTime] float NOT NULL, [CenterFreq] float NOT NULL, [DeltaCenter] float NOT NULL, "
            + "[CenterGain] float NOT NULL, [DeltaPeak] float NOT NULL, [PeakGain] float NOT NULL, [Ripple] float NOT NULL, [Band] int NOT NULL, PRIMARY KEY ([Index], [Band]))";
        const string SpurTable = "CREATE TABLE [DDSStandardSpurData] ([Index] int NOT NULL PRIMARY KEY, [SpurLoLimitDdsFreq] float NOT NULL, [SpurHiLimitDdsFreq] float NOT NULL, "
            + "[SpurDdsHarm] int NOT NULL, [SpurClkHarm] int NOT NULL, [AvoidXOnly] int NOT NULL)";

        readonly StandIn m_StandIn;

        public FrequencyTableCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        [Fact]
        public void DoublyFlatnessRowsAndFrequencyLookups()
        {
            // The master holds only index 7, so after CopyFrom the local table shows just that
            // index.
            using (var master = m_StandIn.NewDatabase(DoublyTable, "INSERT INTO [YtfDoublyFlatnessValues] VALUES (7, 1, 9e9, 0, 0, 0, 0, 0, 3)"))
            using (var local = m_StandIn.NewDatabase(DoublyTable, "INSERT INTO [YtfDoublyFlatnessValues] VALUES (1, 10, 5e9, 1, 2, 3, 4, 0.5, 1), (2, 10, 5e9, 1, 2, 3, 4, 0.5, 2)"))
            {
                var cal = new DoublyFlatnessCalFile { DatabaseConnection = local };
                Assert.Equal(5e9, cal[1].CenterFreq);
                // GetRow returns null for a missing index, while the indexer throws.
                Assert.Null(cal.GetRow(3));
                Assert.Throws<IndexOutOfRangeException>(() => cal[3]);
                // 5e9 matches both rows. GetIndexForFreqBand narrows the match by band, and a band
                // with no row at that frequency throws InvalidOperationException.
                Assert.Equal(new[] { 1, 2 }, cal.GetIndicesForFreq(5e9).OrderBy(i => i));
                Assert.Equal(2, cal.GetIndexForFreqBand(5e9, 2));
                Assert.Throws<InvalidOperationException>(() => cal.GetIndexForFreqBand(5e9, 9));

                var changes = new List<int>();
                cal.ItemChanged += (sender, e) => changes.Add(e.Index);
                // The row constructor takes alignment time first, band last and ripple just before
                // it, so this write changes index 1's ripple to 0.25.
                cal[1] = new DoublyFlatnessCalRow(11, 5e9, 1, 2, 3, 4, 0.25, 1);
                Assert.False(cal.SetRow(3, new DoublyFlatnessCalRow(12, 6e9, 0, 0, 0, 0, 0, 2), false));
                Assert.True(cal.SetRow(3, new DoublyFlatnessCalRow(12, 6e9, 0, 0, 0, 0, 0, 2), true));
                // GetFreqIndexTable keys rows by frequency and band, and the inserted row appears
                // there and in GetIndicesForFreq before Update.
                Assert.Equal(12.0, cal.GetFreqIndexTable()[Tuple.Create(6e9, 2)].AlignmentTime);
                Assert.Equal(new[] { 3 }, cal.GetIndicesForFreq(6e9));
                Assert.Equal(new[] { 1, 2, 3 }, cal.Indices.OrderBy(i => i));
                cal.Update();

                var reread = new DoublyFlatnessCalFile { DatabaseConnection = local };
                Assert.Equal(0.25, reread[1].Ripple);
                Assert.Equal(3, reread.GetFreqIndexTable().Count);
                Assert.Equal(12.0, reread.GetFreqIndexTable()[Tuple.Create(6e9, 2)].AlignmentTime);
                reread.Refresh();

                cal.DoNotify();
                cal.CopyFrom(master);
                // Events arrive as 1 and 3 from the write and the insert, then 1, 2, 3 from
                // DoNotify, then 7 from CopyFrom; the refused SetRow adds none.
                Assert.Equal(new[] { 1, 3, 1, 2, 3, 7 }, changes);
                // reread shows index 7 without a further Refresh, so another instance on the same
                // connection sees the copied rows.
                Assert.Equal(new[] { 7 }, reread.Indices);
                cal.Blank();
                Assert.Empty(reread.Indices);
                // A row is inserted and written so that ClearAndUpdateTable has content to remove.
                cal.SetRow(4, new DoublyFlatnessCalRow(1, 1e9, 0, 0, 0, 0, 0, 1), true);
                cal.Update();
                cal.ClearAndUpdateTable();
                Assert.Empty(reread.Indices);
            }
        }

        [Fact]
        public void DDSSpurRowsAndFrequencyTable()
        {
            using (var master = m_StandIn.NewDatabase(SpurTable, "INSERT INTO [DDSStandardSpurData] VALUES (5, 50, 60, 1, 1, 0)"))
            using (var local = m_StandIn.NewDatabase(SpurTable, "INSERT INTO [DDSStandardSpurData] VALUES (1, 10.5, 11.5, 3, 2, 1)"))
            {
                var cal = new DDSLOSpurDataCalFile { DatabaseConnection = local };
                // Rows compare by value, so a newly built row with the same five fields equals the
                // one read.
                Assert.Equal(new DDSStandardSpurDataCalRow(10.5, 11.5, 3, 2, 1), cal[1]);
                Assert.Null(cal.GetRow(2));
                Assert.Throws<IndexOutOfRangeException>(() => cal[2]);

                var changes = new List<int>();
                cal.ItemChanged += (sender, e) => changes.Add(e.Index);
                // The write raises index 1's high limit from 11.5 to 12.5 and sets AvoidXOnly to
                // 0.
                cal[1] = new DDSStandardSpurDataCalRow(10.5, 12.5, 3, 2, 0);
                Assert.False(cal.SetRow(2, new DDSStandardSpurDataCalRow(20, 21, 1, 1, 1), false));
                Assert.True(cal.SetRow(2, new DDSStandardSpurDataCalRow(20, 21, 1, 1, 1), true));
                Assert.Equal(new[] { 1, 2 }, cal.Indices.OrderBy(i => i));
                cal.Update();

                var reread = new DDSLOSpurDataCalFile { DatabaseConnection = local };
                // The frequency table is keyed by each row's high limit, here 12.5 and 21, not by
                // its low limit.
                Dictionary<double, DDSStandardSpurDataCalRow> byFrequency = reread.GetFreqIndexTable();
                Assert.Equal(new[] { 12.5, 21.0 }, byFrequency.Keys.OrderBy(k => k));
                Assert.Equal(0, byFrequency[12.5].AvoidXOnly);
                reread.Refresh();

                cal.DoNotify();
                cal.CopyFrom(master);
                // The events are 1 from the write, 2 from the insert, 1 and 2 from DoNotify, and 5
                // from CopyFrom; the refused SetRow raises none.
                Assert.Equal(new[] { 1, 2, 1, 2, 5 }, changes);
                Assert.Equal(new[] { 5 }, reread.Indices);
                cal.ClearAndUpdateTable();
                Assert.Empty(reread.Indices);
                // ClearAndUpdateTable and Blank run here in the opposite order from the flatness
                // test, and each leaves the table empty.
                cal.SetRow(3, new DDSStandardSpurDataCalRow(1, 2, 1, 1, 1), true);
                cal.Update();
                cal.Blank();
                Assert.Empty(reread.Indices);
            }
        }
    }
}
