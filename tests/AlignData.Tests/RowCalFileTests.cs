/*
 * Tests the row-based cal files SynthCalFile, SourceSelfTestCalFile and CenteringFactorsCalFile,
 * whose rows hold several typed columns behind a CalRow. Databases are made with NewDatabase and
 * INSERTs that name only some columns, so the rest are NULL. This lets the tests check how NULL is
 * read: as a null property, or as a NullValueException from the get methods. Each test then stages
 * rows, calls Update and rereads with a new instance, and checks Refresh, DoNotify, CopyFrom from
 * a second database, and Blank.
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
    public class RowCalFileTests
    {
        /// <summary>
        /// Every column but Index is nullable, so the partial INSERTs below leave the unnamed
        /// columns NULL.
        /// </summary>
        const string SynthTable = "CREATE TABLE [Synth] ([Index] int NOT NULL PRIMARY KEY, [LO_Harmonic] int NULL, [VCO_Harmonic] int NULL, [LOBand] int NULL, [RFBand] int NULL, "
            + "[MaximumSweepRateSLN] float NULL, [MaximumSweepRateSLW] float NULL, [VCOBand] int NULL, [LO_Multiplier] int NULL, [LO_MultiplierHarmonic] int NULL, "
            + "[FirstLOMultiplier] int NULL, [VDubbyaMultiplier] int NULL)";
        const string SelfTestTable = "CREATE TABLE [SelfTest] ([Index] int NOT NULL PRIMARY KEY, [LowerLimit] float NULL, [UpperLimit] float NULL, [Frequency] float NULL, "
            + "[LpfFrequency] float NULL, [DetectionNode] varchar(500) NULL, [TestFrequencyList] varchar(500) NULL, [Variables] varchar(500) NULL)";
        /// <summary>
        /// Here every column is NOT NULL, so each row must carry all nine values, matching the
        /// nine-value CalRow constructor used below.
        /// </summary>
        const string CenteringTable = "CREATE TABLE [Centering] ([Index] int NOT NULL PRIMARY KEY, [RBW] float NOT NULL, [VBW] float NOT NULL, [P1] float NOT NULL, "
            + "[P2] float NOT NULL, [P3] float NOT NULL, [Detector] varchar(500) NOT NULL, [MinErr6db] float NOT NULL, [MaxErr6db] float NOT NULL, [Tune2DacDelta] float NOT NULL)";

        readonly StandIn m_StandIn;

        public RowCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        [Fact]
        public void SynthRowsRoundTripNullsAndNullValueException()
        {
            // Only LO_Harmonic, RFBand and MaximumSweepRateSLN are given for index 1; all other
            // columns are NULL.
            using (var connection = m_StandIn.NewDatabase(SynthTable, "INSERT INTO [Synth] ([Index], [LO_Harmonic], [RFBand], [MaximumSweepRateSLN]) VALUES (1, 2, 3, 0.5)"))
            {
                var cal = new SynthCalFile { FileName = "Synth", DatabaseConnection = connection };
                Assert.Equal(2, cal[1].getLOHarmonic());
                Assert.Equal(0.5, cal.GetRow(1).getMaximumSweepRateSLN());
                // The nullable property shows NULL as null, while the matching getter throws
                // NullValueException instead of returning a default.
                Assert.Null(cal[1].VCOHarmonic);
                Assert.Throws<NullValueException>(() => cal[1].getVCOHarmonic());
                Assert.False(cal.GetRow(2).RowFound);
                Assert.Throws<IndexOutOfRangeException>(() => cal[2]);
                Assert.Throws<IndexOutOfRangeException>(() => cal[2] = new SynthCalFile.CalRow(1, 1));

                var changes = new List<int>();
                cal.ItemChanged += (sender, e) => changes.Add(e.Index);
                // In the reread of these six values, the second reads back as VCOHarmonic, the
                // null fifth clears MaximumSweepRateSLN and the sixth is MaximumSweepRateSLW.
                // LO_Multiplier, never passed, reads back as 1.
                cal[1] = new SynthCalFile.CalRow(4, 5, 6, 7, null, 1.25);
                Assert.False(cal.SetRow(2, new SynthCalFile.CalRow(8, 9), false));
                // With the two-value constructor the second value reads back as RFBand, so
                // positions differ between overloads; the unnamed VCOBand stays NULL.
                Assert.True(cal.SetRow(2, new SynthCalFile.CalRow(8, 9), true));
                Assert.Equal(new[] { 1, 2 }, cal.Indices.OrderBy(i => i));
                cal.Update();

                var reread = new SynthCalFile { FileName = "Synth", DatabaseConnection = connection };
                Assert.Equal(5, reread[1].getVCOHarmonic());
                Assert.Null(reread[1].MaximumSweepRateSLN);
                Assert.Equal(1.25, reread[1].getMaximumSweepRateSLW());
                Assert.Equal(1, reread[1].getLOMultiplier());
                Assert.Equal(9, reread[2].getRFBand());
                Assert.Null(reread[2].VCOBand);
                // Only the indexer set and the adding SetRow raised events; the refused SetRow did
                // not.
                Assert.Equal(new[] { 1, 2 }, changes);
            }
        }

        [Fact]
        public void SynthRefreshDoNotifyCopyFromAndBlank()
        {
            using (var master = m_StandIn.NewDatabase(SynthTable, "INSERT INTO [Synth] ([Index], [LO_Harmonic]) VALUES (9, 90)"))
            using (var local = m_StandIn.NewDatabase(SynthTable, "INSERT INTO [Synth] ([Index], [LO_Harmonic]) VALUES (1, 10)"))
            {
                var cal = new SynthCalFile { FileName = "Synth", DatabaseConnection = local };
                Assert.Equal(10, cal[1].getLOHarmonic());
                var other = new SynthCalFile { FileName = "Synth", DatabaseConnection = local };
                // This separate instance writes 11, which cal only sees after its Refresh.
                other[1] = new SynthCalFile.CalRow(11, null);
                other.Update();
                cal.Refresh();
                Assert.Equal(11, cal[1].getLOHarmonic());

                var notified = new List<string>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index + "=" + e.Value.LOHarmonic);
                cal.DoNotify();
                cal.CopyFrom(master);
                // DoNotify's event for 1 comes first, then the copy's for 9. The copy also
                // replaced local's row 1 with master's row 9.
                Assert.Equal(new[] { "1=11", "9=90" }, notified);
                Assert.Equal(new[] { 9 }, new SynthCalFile { FileName = "Synth", DatabaseConnection = local }.Indices);
                cal.Blank();
                Assert.Empty(new SynthCalFile { FileName = "Synth", DatabaseConnection = local }.Indices);
            }
        }

        [Fact]
        public void SourceSelfTestRowsKeepNullLimitsAndStrings()
        {
            // Values are in column order: Index 5, the four limits and frequencies, then the three
            // strings.
            using (var master = m_StandIn.NewDatabase(SelfTestTable, "INSERT INTO [SelfTest] VALUES (5, 1.0, 2.0, 3.0, 4.0, 'N5', '1,2', 'v')"))
            using (var local = m_StandIn.NewDatabase(SelfTestTable, "INSERT INTO [SelfTest] ([Index], [LowerLimit], [DetectionNode]) VALUES (1, -1.5, 'Det')"))
            {
                var cal = new SourceSelfTestCalFile { FileName = "SelfTest", DatabaseConnection = local };
                Assert.Equal(-1.5, cal[1].getLowerLimit());
                Assert.Equal("Det", cal[1].DetectionNode);
                Assert.Null(cal[1].Variables);
                Assert.Throws<NullValueException>(() => cal[1].getUpperLimit());
                Assert.False(cal.GetRow(2).RowFound);
                // The seven values follow the column order after Index, so "n" is DetectionNode.
                Assert.False(cal.SetRow(2, new SourceSelfTestCalFile.CalRow(0.0, 1.0, null, null, "n", null, null), false));
                Assert.True(cal.SetRow(2, new SourceSelfTestCalFile.CalRow(0.0, 1.0, null, null, "n", null, null), true));
                // Nulls in a set row are written as NULL over the stored -1.5 and "Det".
                cal[1] = new SourceSelfTestCalFile.CalRow(null, 9.0, 10.0, null, null, "10", "x");
                cal.Update();

                var reread = new SourceSelfTestCalFile { FileName = "SelfTest", DatabaseConnection = local };
                Assert.Null(reread[1].LowerLimit);
                Assert.Equal(9.0, reread[1].getUpperLimit());
                Assert.Null(reread[1].DetectionNode);
                Assert.Equal("n", reread[2].DetectionNode);
                // reread is refreshed before the Blank below, and its Indices afterward show the
                // table emptied through cal.
                reread.Refresh();

                var notified = new List<int>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index);
                cal.DoNotify();
                cal.CopyFrom(master);
                // Events for 1 and 2 come from DoNotify, and the event for 5 comes from the copy.
                Assert.Equal(new[] { 1, 2, 5 }, notified.OrderBy(i => i));
                Assert.Equal("1,2", cal[5].TestFrequencyList);
                cal.Blank();
                Assert.Empty(reread.Indices);
            }
        }

        [Fact]
        public void CenteringFactorsRowsColumnsAndCopy()
        {
            using (var master = m_StandIn.NewDatabase(CenteringTable, "INSERT INTO [Centering] VALUES (7, 1, 2, 3, 4, 5, 'Peak', 6, 7, 8)"))
            using (var local = m_StandIn.NewDatabase(CenteringTable, "INSERT INTO [Centering] VALUES (1, 10, 20, 0.1, 0.2, 0.3, 'Sample', -1, 1, 0)"))
            {
                var cal = new CenteringFactorsCalFile { FileName = "Centering", DatabaseConnection = local };
                Assert.Equal(10.0, cal[1].RBW);
                // GetColumn finds "Detector" by the lowercase name and gives null for a name with
                // no column.
                Assert.Equal("Sample", cal[1].GetColumn("detector"));
                Assert.Null(cal[1].GetColumn("nothing"));
                Assert.False(cal.GetRow(2).RowFound);
                Assert.Throws<IndexOutOfRangeException>(() => cal[2]);
                Assert.True(cal.SetRow(2, new CenteringFactorsCalFile.CalRow(1, 1, 1, 1, 1, "Avg", 1, 1, 1), true));
                // Replaces all nine values of row 1; only RBW, VBW and Tune2DacDelta differ from
                // the stored row.
                cal[1] = new CenteringFactorsCalFile.CalRow(11, 21, 0.1, 0.2, 0.3, "Sample", -1, 1, 0.5);
                Assert.Equal(new[] { 1, 2 }, cal.Indices.OrderBy(i => i));
                cal.Update();

                var reread = new CenteringFactorsCalFile { FileName = "Centering", DatabaseConnection = local };
                Assert.Equal(0.5, reread[1].Tune2DacDelta);
                Assert.Equal("Avg", reread[2].Detector);
                cal.Refresh();

                var notified = new List<int>();
                cal.ItemChanged += (sender, e) => notified.Add(e.Index);
                cal.DoNotify();
                cal.CopyFrom(master);
                Assert.Equal(new[] { 1, 2, 7 }, notified.OrderBy(i => i));
                // reread was loaded before the copy, yet it reads master's row 7 without calling
                // Refresh.
                Assert.Equal("Peak", reread[7].Detector);
                cal.Blank();
                Assert.Empty(reread.Indices);
            }
        }
    }
}
