/*
 * Tests the two EF-backed cal files, TailDataCalFile and ProbeCalFile, and the AlignDataEntities
 * context they share. EfDatabase creates each database from the schema script shipped with the
 * library. It then points the singleton AlignDataFactory.Instance at that database, so whichever
 * database was opened last is the one the factory uses. Tests that open two databases therefore
 * depend on the order of creation, and they retarget the factory before reading the earlier one.
 * Values are keyed by parameter objects, and reads on a new instance prove what was saved.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Agilent.SAPhysics.AlignData;
using Agilent.SAPhysics.AlignData.CalFiles;
using Xunit;

namespace AlignData.Tests
{
    [Collection("StandIn")]
    public class TailDataCalFileTests
    {
        readonly StandIn m_StandIn;

        public TailDataCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        /// <summary>
        /// A new database with the schema that ships with the library; the EF store connection
        /// string points at it.
        /// </summary>
        public static SqlConnection EfDatabase(StandIn standIn, params string[] statements)
        {
            // The script must sit beside the test assembly under CalFiles. It runs before the
            // caller's statements so that those can insert into its tables.
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CalFiles", "AlignDataEf.sql"));
            SqlConnection connection = standIn.NewDatabase(new[] { schema }.Concat(statements).ToArray());
            // This replaces the factory's target for every later caller, not only for this
            // connection.
            AlignDataFactory.Instance.ConnectionString = standIn.ConnectionString(connection.Database);
            return connection;
        }

        static TailDataCalFile Cal(SqlConnection connection)
        {
            return new TailDataCalFile { FileName = "TailData", DatabaseConnection = connection };
        }

        /// <summary>
        /// The two parameter sets differ in every argument, so values stored under one are never
        /// found under the other.
        /// </summary>
        static readonly TailDataParameters Low = new TailDataParameters(false, 10, true, false, 20, false);
        static readonly TailDataParameters High = new TailDataParameters(true, 0, false, true, 0, true);

        [Fact]
        public void ValuesAreSetUpdatedAndReadBack()
        {
            using (var connection = EfDatabase(m_StandIn))
            {
                var cal = Cal(connection);
                // An empty database gives NaN for a single value and null, not an empty
                // collection, for the whole set.
                Assert.True(double.IsNaN(cal.GetValue(Low, 1)));
                Assert.Null(cal.GetValues(Low));
                var changes = new List<int>();
                cal.ItemChanged += (sender, e) => changes.Add(e.ChangedRow.Index);
                cal.SetTailDataValue(Low, 1, 0.5);
                cal.SetTailDataValue(Low, 2, 0.1 + 0.2);
                // Each SetTailDataValue call raises one event carrying the row's index, including
                // the overwrite of Low index 1 below. That yields 1, 2, 1, 1.
                cal.SetTailDataValue(High, 1, -3);
                cal.SetTailDataValue(Low, 1, 0.75);
                Assert.Equal(0.75, cal.GetValue(Low, 1));
                cal.Update();

                var reread = Cal(connection);
                Assert.Equal(0.75, reread.GetValue(Low, 1));
                Assert.Equal(0.1 + 0.2, reread.GetValue(Low, 2));
                Assert.Equal(-3.0, reread.GetValue(High, 1));
                // High holds only index 1, so index 2 is NaN.
                Assert.True(double.IsNaN(reread.GetValue(High, 2)));
                Assert.Equal(new[] { 1, 2 }, reread.GetValues(Low).Select(v => v.Index).OrderBy(i => i));
                Assert.Equal(new[] { 1, 2, 1, 1 }, changes);
            }
        }

        [Fact]
        public void RefreshDoNotifyCopyFromDefaultFileAndBlank()
        {
            using (var master = EfDatabase(m_StandIn))
            {
                var source = Cal(master);
                // The master is seeded and saved before the local database is created, because
                // creating local retargets the factory.
                source.SetTailDataValue(High, 4, 4.5);
                source.SetTailDataValue(High, 5, 5.5);
                source.Update();
                using (var local = EfDatabase(m_StandIn))
                {
                    var cal = Cal(local);
                    cal.SetTailDataValue(Low, 1, 1.0);
                    cal.Update();
                    var other = Cal(local);
                    other.SetTailDataValue(Low, 1, 2.0);
                    other.Update();
                    // Cal keeps its loaded 1.0 until Refresh reloads the value the other instance
                    // saved.
                    Assert.Equal(1.0, cal.GetValue(Low, 1));
                    cal.Refresh();
                    Assert.Equal(2.0, cal.GetValue(Low, 1));
                    // These parameters differ from both Low and High. Their value is only pending
                    // and is never saved before the copy.
                    var unsaved = new TailDataParameters(true, 5, true, true, 5, true);
                    cal.SetTailDataValue(unsaved, 1, 9.0);

                    int notified = 0;
                    cal.ItemChanged += (sender, e) => notified++;
                    cal.DoNotify();
                    // The local identity counter is past the master's IDs: the copy keeps them.
                    cal.CopyFrom(master);
                    // The count of 3 covers the DoNotify call and the CopyFrom together.
                    Assert.Equal(3, notified);
                    Assert.True(double.IsNaN(cal.GetValue(Low, 1)));
                    // Both the local saved row and the pending one are gone, in memory and in the
                    // table.
                    Assert.True(double.IsNaN(Cal(local).GetValue(unsaved, 1)));
                    Assert.Equal(5.5, cal.GetValue(High, 5));
                    Assert.Equal(4.5, Cal(local).GetValue(High, 4));
                    // Repeating the copy through an instance named TailDataValues leaves the local
                    // value unchanged at 4.5.
                    new TailDataCalFile { FileName = "TailDataValues", DatabaseConnection = local }.CopyFrom(master);
                    Assert.Equal(4.5, Cal(local).GetValue(High, 4));

                    cal.Blank();
                    // Blank empties the local rows, so High again gives null.
                    Assert.Null(Cal(local).GetValues(High));
                    // The factory still points at local from the second EfDatabase call, so it is
                    // turned back to the master before the master is read.
                    AlignDataFactory.Instance.ConnectionString = m_StandIn.ConnectionString(master.Database);
                    // Blanking local left the master untouched.
                    Assert.Equal(5.5, Cal(master).GetValue(High, 5));
                    // DefaultFile on the master's instance empties its High rows.
                    source.DefaultFile();
                    Assert.Null(Cal(master).GetValues(High));
                }
            }
        }

        [Fact]
        public void TheContextAddsAndReadsAFlatnessWithItsValues()
        {
            using (var connection = EfDatabase(m_StandIn))
            {
                var flatness = RFFlatness.CreateRFFlatness("Mech", true, false, true, 2, 10, 7);
                flatness.IFType = "B450Hz";
                // The values are attached through the navigation collection, so saving the parent
                // inserts them too.
                flatness.RFFlatnessValues.Add(new RFFlatnessValue { Index = 0, Value = 0.5, RFFlatness_Id = 7 });
                flatness.RFFlatnessValues.Add(new RFFlatnessValue { Index = 1, Value = -0.25, RFFlatness_Id = 7 });
                // An EntityClient string combines the provider, the store connection string the
                // factory holds for this test's database, and the conceptual, storage and mapping
                // resources embedded in the assembly.
                string store = new EntityConnectionStringBuilder
                {
                    Provider = "System.Data.SqlClient",
                    ProviderConnectionString = AlignDataFactory.Instance.ConnectionString,
                    Metadata = "res://*/CalFiles.AlignDataEf.csdl|res://*/CalFiles.AlignDataEf.ssdl|res://*/CalFiles.AlignDataEf.msl"
                }.ToString();
                using (var context = new AlignDataEntities(store))
                {
                    context.AddToRFFlatnesses(flatness);
                    context.SaveChanges();
                }
                // The database assigns the ID during SaveChanges.
                Assert.True(flatness.ID > 0);

                // A new context forces the read to come from the database, not from objects the
                // first context was tracking.
                using (var context = new AlignDataEntities(store))
                {
                    RFFlatness read = context.RFFlatnesses.Single(f => f.Band == 2 && f.Preselector);
                    Assert.Equal("B450Hz", read.IFType);
                    // FilterPath is never set, so it is stored as null.
                    Assert.Null(read.FilterPath);
                    Assert.Equal(new[] { 0.5, -0.25 }, read.RFFlatnessValues.OrderBy(v => v.Index).Select(v => v.Value));
                    // Every value's ParentID must equal the parent's generated ID.
                    Assert.All(read.RFFlatnessValues, v => Assert.Equal(read.ID, v.ParentID));
                }
            }
        }
    }
}

namespace AlignData.Tests
{
    [Collection("StandIn")]
    public class ProbeCalFileTests
    {
        /// <summary>
        /// One SupportedProbes row for probe 7, N2795A. Its attenuation 10, DC coupling,
        /// differential flag 1, impedance 1e6 and offset slope 0.5 reappear below as the defaults
        /// of a seeded user row.
        /// </summary>
        const string Supported = "INSERT INTO [SupportedProbes] ([ProbeID], [ProbeModel], [Attenuation], [Coupling], [Differential], [Impedance], [OffsetSlope], [Calibrated], [Description]) "
            + "VALUES (7, 'N2795A', 10, 'DC', 1, 1e6, 0.5, 0, 'Active probe')";

        readonly StandIn m_StandIn;

        public ProbeCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        static ProbeCalFile Cal(SqlConnection connection, string fileName = "Probes")
        {
            return new ProbeCalFile { FileName = fileName, DatabaseConnection = connection };
        }

        /// <summary>
        /// Renders every row as comma-joined fields, with rows joined by ";" and ordered by the
        /// first two columns. Two databases can then be compared as plain strings.
        /// </summary>
        static string Rows(SqlConnection connection, string table)
        {
            var rows = new List<string>();
            using (var reader = new SqlCommand("SELECT * FROM [" + table + "] ORDER BY 1, 2", connection).ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add(string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                }
            }
            return string.Join(";", rows);
        }

        [Fact]
        public void UserProbeInfoSeedsARowThatUpdateSaves()
        {
            using (var connection = TailDataCalFileTests.EfDatabase(m_StandIn, Supported))
            {
                ProbeParameters key = ProbeCalFile.BuildProbeKeyParameters(7, "N2795A", "SN1", 1);
                var cal = Cal(connection);
                // No Probes row exists yet, so the coefficient is NaN.
                Assert.True(double.IsNaN(cal.GetCoefficientValue(key, 0)));
                // A probe ID and model absent from SupportedProbes yields null.
                Assert.Null(cal.GetUserProbeInfo(99, "Other", "SN1", 1));
                // A supported probe gets a row for serial SN1, built from the SupportedProbes
                // defaults that the following getters read back.
                Assert.Equal("N2795A", cal.GetUserProbeInfo(7, "N2795A", "SN1", 1).ProbeModel);
                Assert.Equal(10.0, cal.GetUserProbeAttenuation(key));
                Assert.Equal(10.0, cal.GetNominalProbeAttenuation(7, "N2795A"));
                Assert.True(cal.GetUserProbeDifferential(key));
                Assert.Equal(1e6, cal.GetUserProbeImpedance(key));
                Assert.Equal(0.5, cal.GetUserProbeOffsetSlope(key));
                Assert.Equal("Active probe", cal.GetUserProbeDescription(key));
                Assert.Equal("SN1", cal.GetUserProbeSerialNumber(key));
                // With nothing measured, the offset DAC reads 0x8000.
                Assert.Equal(0x8000, cal.GetMeasuredProbeOffsetDac(key));
                cal.SetMeasuredProbeOffsetDac(key, 0x7F00);
                cal.SetUserProbeCoupling(key, "AC");
                cal.SetUserProbeCalibrated(key, 1);
                cal.SetUserProbeAttenuation(key, 9.5);
                // Setting works on the seeded row, and the indexer adds index 1. Reading index 2
                // throws. Serial SN2 was never seeded, so setting its coefficient returns false.
                Assert.True(cal.SetCoefficientValue(key, 0, 1.5));
                cal[key, 1] = 2.5;
                Assert.Equal(2.5, cal[key, 1]);
                Assert.Throws<IndexOutOfRangeException>(() => cal[key, 2]);
                Assert.False(cal.SetCoefficientValue(ProbeCalFile.BuildProbeKeyParameters(7, "N2795A", "SN2", 1), 0, 1.0));
                cal.Update();

                var reread = Cal(connection);
                // The calibration key adds impedance 1e6 and 1.0 to the basic key. Changing only
                // the last argument to 2.0 finds nothing, as the last assertion shows.
                ProbeParameters calKey = ProbeCalFile.BuildCalProbeKeyParameters(7, "N2795A", "SN1", 1, 1e6, 1.0);
                Assert.Equal(new[] { 0, 1 }, reread.GetCoefficientIndices(calKey));
                Assert.Equal(1.5, reread[calKey, 0]);
                Assert.Equal("AC", reread.GetUserProbeCoupling(key));
                Assert.Equal(0x7F00, reread.GetMeasuredProbeOffsetDac(key));
                Assert.Equal(1.0, reread.GetUserProbeCalibrated(key));
                Assert.Equal(9.5, reread.GetUserProbeAttenuation(key));
                Assert.Null(reread.GetCoefficientIndices(ProbeCalFile.BuildCalProbeKeyParameters(7, "N2795A", "SN1", 1, 1e6, 2.0)));
            }
        }

        [Fact]
        public void WritingARowAddsChangesAndRemovesItsCoefficients()
        {
            // A stored probe with UniqueID 3 on input port 1 already holds coefficients 0 and 1.
            using (var connection = TailDataCalFileTests.EfDatabase(m_StandIn,
                "INSERT INTO [Probes] ([UniqueID], [ProbeID], [ProbeModel], [ProbeSerialNumber], [Impedance], [InputPort], [Gain]) VALUES (3, 7, 'N2795A', 'SN1', 50, 1, 1.0)",
                "INSERT INTO [ProbeCorrectionFilterCoeffsValues] VALUES (3, 0, 1.5), (3, 1, 2.5)"))
            {
                ProbeParameters key = ProbeCalFile.BuildProbeKeyParameters(7, "N2795A", "SN1", 1);
                var cal = Cal(connection);
                ProbeRow row = cal.GetProbeRows(key).Single();
                Assert.Equal(new[] { row }, cal.GetProbeRowsForPort(1));
                // No row is on port 2, so the lookup gives null rather than an empty list.
                Assert.Null(cal.GetProbeRowsForPort(2));
                // Removing from the row's own collection, changing index 1 and adding index 2 are
                // all saved by writeProbesDataToDisk, without calling Update.
                row.ProbeCorrectionFilterCoeffsValues.Remove(row.ProbeCorrectionFilterCoeffsValues.Single(c => c.Index == 0));
                cal[key, 1] = 3.5;
                cal[key, 2] = 4.5;
                cal.writeProbesDataToDisk(row);

                var reread = Cal(connection);
                Assert.Equal(new[] { 1, 2 }, reread.GetCoefficientIndices(key));
                Assert.Equal(3.5, reread[key, 1]);
                Assert.Equal(4.5, reread[key, 2]);

                row.Description = "Re-described";
                // writeBasicProbesDataToDisk saves the row's own columns, such as Description.
                cal.writeBasicProbesDataToDisk(row);
                Assert.Equal("Re-described", Cal(connection).GetUserProbeDescription(key));
            }
        }

        [Fact]
        public void RefreshDoNotifyCopyFromAndBlank()
        {
            // The master holds UniqueID 5 on port 2. Local holds UniqueID 8 on port 1, plus the
            // SupportedProbes row.
            using (var master = TailDataCalFileTests.EfDatabase(m_StandIn,
                "INSERT INTO [Probes] ([UniqueID], [ProbeID], [ProbeModel], [ProbeSerialNumber], [Impedance], [InputPort], [Gain]) VALUES (5, 7, 'N2795A', 'SN9', 50, 2, 1.0)",
                "INSERT INTO [ProbeCorrectionFilterCoeffsValues] VALUES (5, 0, 9.5), (5, 1, 9.75)"))
            using (var local = TailDataCalFileTests.EfDatabase(m_StandIn, Supported,
                "INSERT INTO [Probes] ([UniqueID], [ProbeID], [ProbeModel], [ProbeSerialNumber], [Impedance], [InputPort], [Gain]) VALUES (8, 7, 'N2795A', 'SN1', 50, 1, 1.0)",
                "INSERT INTO [ProbeCorrectionFilterCoeffsValues] VALUES (8, 0, 1.0)"))
            {
                ProbeParameters key = ProbeCalFile.BuildProbeKeyParameters(7, "N2795A", "SN1", 1);
                var cal = Cal(local);
                Assert.Equal(1.0, cal[key, 0]);
                // The direct SQL update bypasses the cache, and Refresh(key) reloads just that
                // probe.
                StandIn.Execute(local, "UPDATE [Probes] SET [Description] = 'stored'");
                cal.Refresh(key);
                Assert.Equal("stored", cal.GetUserProbeDescription(key));
                // Refreshing a key with no stored row is expected to complete without an error.
                cal.Refresh(ProbeCalFile.BuildProbeKeyParameters(7, "N2795A", "SN3", 3));

                int notified = 0;
                cal.ItemChanged += (sender, e) => notified++;
                cal.Refresh();
                cal.DoNotify();
                Assert.Equal(2, notified);

                // Seeds an SN2 row and gives it a pending coefficient, both of which the copy
                // later removes.
                cal.GetUserProbeInfo(7, "N2795A", "SN2", 1);
                Assert.True(cal.SetCoefficientValue(ProbeCalFile.BuildProbeKeyParameters(7, "N2795A", "SN2", 1), 0, 3.0));
                // Both tables, with the master's UniqueID although the local identity counter is past it.
                cal.CopyFrom(master);
                foreach (string table in new[] { "Probes", "ProbeCorrectionFilterCoeffsValues" })
                {
                    // Each row must match exactly, including UniqueID 5.
                    Assert.Equal(Rows(master, table), Rows(local, table));
                }
                ProbeParameters masterKey = ProbeCalFile.BuildProbeKeyParameters(7, "N2795A", "SN9", 2);
                var reread = Cal(local);
                Assert.Equal(new[] { 0, 1 }, reread.GetCoefficientIndices(masterKey));
                Assert.Equal(9.75, reread[masterKey, 1]);
                // The local SN1 probe and its coefficient were replaced.
                Assert.Null(reread.GetCoefficientIndices(key));

                Assert.Null(reread.GetCoefficientIndices(ProbeCalFile.BuildProbeKeyParameters(7, "N2795A", "SN2", 1)));

                cal.Blank();
                Assert.Null(Cal(local).GetProbeRowsForPort(2));
                // Blank empties the coefficient table as well as the probe rows.
                Assert.Equal(0, new SqlCommand("SELECT COUNT(*) FROM [ProbeCorrectionFilterCoeffsValues]", local).ExecuteScalar());
            }
        }
    }
}
