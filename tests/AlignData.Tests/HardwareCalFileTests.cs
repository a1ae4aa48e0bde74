/*
 * Tests hardware calibration files over throwaway SQL databases. These cover a mixer table read by
 * row, by column and through typed getters and setters; a capabilities table whose rows are keyed
 * by text and chosen by name; and a multiplier attenuation table whose value comes from a named
 * column and whose enum fields are read from stored text and bits. Each test writes through one
 * instance and rereads through another, then runs Refresh, DoNotify, CopyFrom from a master
 * database, and Blank, checking the sequence of ItemChanged events.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Agilent.SAPhysics.AlignData.CalFiles;
using Xunit;
using VWRow = Agilent.SAPhysics.AlignData.CalFiles.VWMultiplierInputAttenuationCalFile.VWMultiplierInputAttenuationRow;

namespace AlignData.Tests
{
    [Collection("StandIn")]
    public class HardwareCalFileTests
    {
        const string MixerTable = "CREATE TABLE [Mixer] ([Index] int NOT NULL PRIMARY KEY, [LOHarmonic] int NOT NULL, [Doubler] bit NOT NULL, [MinFreq] float NOT NULL, [MaxFreq] float NOT NULL, "
            + "[CutoffMinFreq] float NOT NULL, [CutoffMaxFreq] float NOT NULL, [LPFMinLOFreq] float NOT NULL, [LPFMaxLOFreq] float NOT NULL)";
        const string HwColumns = "[MinFreq] Float NOT NULL,[MaxFreq] Float NOT NULL,[RFPreamp] Bit NOT NULL,[UWPreamp] Bit NOT NULL,[MinMechAtten] Float NOT NULL,[MaxMechAtten] Float NOT NULL,"
            + "[MechAttenStep] Float NOT NULL,[MaxRFInputLevel] Float NOT NULL,[MinExtRefFreq] Float NOT NULL,[MaxExtRefFreq] Float NOT NULL,[EAtten] Bit NOT NULL,[EAttenMaxFreq] Float NOT NULL,"
            + "[MinEAtten] Float NOT NULL,[MaxEAtten] Float NOT NULL,[EAttenStep] Float NOT NULL,[MaxIFBW] Float NOT NULL,[MinIFBW] Float NOT NULL,[RFPreampMaxFreq] Float NOT NULL,"
            + "[UWPreampMaxFreq] Float NOT NULL,[BBIQHwEnabled] Bit,[MaxBBIQ1ChBW] Float,[MinBBIQ1ChBW] Float,[LowBandSwitchBypass] Bit,[InternalTGState] Bit,[InternalTGRFOn] Bit,"
            + "[MinInternalTGOutputLevel] Float,[MaxInternalTGOutputLevel] Float,[MinInternalTGAtten] Int,[MaxInternalTGAtten] Int,[MinInternalTGFreq] Float,[MaxInternalTGFreq] Float,"
            + "[MinInternalTGSweepTime] Float,[MaxInternalTGSweepTime] Float,[MinInternalTGDACValue] Int,[MaxInternalTGDACValue] Int,[MaxRFPreselFreq] Float,[TGCutOffPoint] Float,"
            + "[LOOverSweptLimitFreq] Float,[RFPreampMinFreq] Float,[RFPreampRFPreselMinFreq] Float,[IsTuneAndListenSupported] Bit,[PxiTriggerSuppported] Bit";
        /// <summary>
        /// The capabilities key is text, so rows have names such as Default or Option503 rather
        /// than numbers.
        /// </summary>
        const string HwTable = "CREATE TABLE [HwCaps] ([Index] varchar(max) NOT NULL PRIMARY KEY, " + HwColumns + ")";
        /// <summary>
        /// Hot is an ordinary column here; the file instance names it through CurrentValueColumn to
        /// supply each row's Value.
        /// </summary>
        const string VWTable = "CREATE TABLE [VWAtten] ([Index] int NOT NULL PRIMARY KEY, [StartFrequency] float NOT NULL, [StopFrequency] float NOT NULL, [MixingMode] nvarchar(50) NOT NULL, "
            + "[MMM_Multiplier1] nvarchar(10) NOT NULL, [MMM_Multiplier2] bit NOT NULL, [VDubbya_Multiplier3] bit NOT NULL, [LOHarmonicNumber] int NOT NULL, [AttenuationType] nchar(10) NOT NULL, "
            + "[IFType] nvarchar(50) NOT NULL, [Hot] float NOT NULL, [TemperatureType] nchar(10) NULL, [Temperature] float NULL, [DetectorValue] float NULL)";

        readonly StandIn m_StandIn;

        public HardwareCalFileTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        [Fact]
        public void MixerRowsColumnsAndAccessors()
        {
            using (var master = m_StandIn.NewDatabase(MixerTable, "INSERT INTO [Mixer] VALUES (9, 3, 0, 1, 2, 3, 4, 5, 6)"))
            using (var local = m_StandIn.NewDatabase(MixerTable, "INSERT INTO [Mixer] VALUES (1, 2, 1, 10, 20, 11, 19, 5, 25)"))
            {
                // The column indexer returns each column as a double, so the bit Doubler reads as
                // 1.0.
                var cal = new MixerCalFile { FileName = "Mixer", DatabaseConnection = local };
                Assert.Equal(2, cal[1].LOHarmonic);
                Assert.Equal(1.0, cal[1, MixerCalFile.MixerColumn.Doubler]);
                Assert.Equal(19.0, cal[1, MixerCalFile.MixerColumn.CutoffMaxFreq]);
                Assert.Equal(2, cal.GetLOHarmonic(1));
                Assert.Equal(25.0, cal.GetLPFMaxLOFreq(1));
                // A missing index gives RowFound false from GetRow but an exception from both
                // indexers.
                Assert.False(cal.GetRow(2).RowFound);
                Assert.Throws<IndexOutOfRangeException>(() => cal[2]);
                Assert.Throws<IndexOutOfRangeException>(() => cal[2, MixerCalFile.MixerColumn.MinFreq]);

                var changes = new List<int>();
                cal.ItemChanged += (sender, e) => changes.Add(e.Index);
                // The typed setters return true when the index exists; SetMaxFreq on the absent
                // index 2 returns false and raises no event.
                Assert.True(cal.SetDoubler(1, false));
                Assert.True(cal.SetMinFreq(1, 12));
                Assert.False(cal.SetMaxFreq(2, 1));
                Assert.True(cal.SetRow(2, new MixerCalFile.MixerRow(-1, true, 1, 2, 3, 4, 5, 6), true));
                Assert.Equal(new[] { 1, 2 }, cal.Indices.OrderBy(i => i));
                cal.Update();

                var reread = new MixerCalFile { FileName = "Mixer", DatabaseConnection = local };
                Assert.False(reread[1].Doubler);
                Assert.Equal(12.0, reread.GetMinFreq(1));
                // The LOHarmonic of -1 given to the inserted row is stored and read back
                // unchanged.
                Assert.Equal(-1, reread.GetLOHarmonic(2));
                reread.Refresh();

                cal.DoNotify();
                cal.CopyFrom(master);
                // The events are 1 and 1 from the two setters, 2 from the insert, 1 and 2 from
                // DoNotify, and then the master's 9 from CopyFrom.
                Assert.Equal(new[] { 1, 1, 2, 1, 2, 9 }, changes);
                Assert.Equal(new[] { 9 }, reread.Indices);
                cal.Blank();
                Assert.Empty(reread.Indices);
            }
        }

        static HwCapabilitiesCalFile.HwCapabilitiesRow HwRow(double maxFreq)
        {
            // Only these four fields are set and the rest keep their defaults; the tests compare
            // only MaxFreq and RFPreamp.
            return new HwCapabilitiesCalFile.HwCapabilitiesRow { MinFreq = 2, MaxFreq = maxFreq, RFPreamp = true, MinInternalTGAtten = 3 };
        }

        [Fact]
        public void HwCapabilitiesUsesTheChosenRow()
        {
            using (var master = m_StandIn.NewDatabase(HwTable))
            using (var local = m_StandIn.NewDatabase(HwTable))
            {
                var writer = new HwCapabilitiesCalFile { FileName = "HwCaps", DatabaseConnection = local };
                // With an empty table, the column indexer throws because the chosen Default row
                // does not exist.
                Assert.Throws<IndexOutOfRangeException>(() => writer[HwCapabilitiesCalFile.HwCapabilitiesColumn.MaxFreq]);
                Assert.Equal("Default", writer.CurrentValueRow);
                // The one-argument SetRow targets the current row and returns false when that row
                // is absent. Inserting requires naming the row and passing true.
                Assert.False(writer.SetRow(HwRow(1)));
                Assert.True(writer.SetRow("Default", HwRow(26.5e9), true));
                Assert.True(writer.SetRow("Option503", HwRow(3.6e9), true));
                writer.Update();

                // DefaultValueRow set to Option503 makes the indexer read that row's 3.6e9.
                // Indices lists only Option503, although Default is also stored.
                var option = new HwCapabilitiesCalFile { FileName = "HwCaps", DefaultValueRow = "Option503", DatabaseConnection = local };
                Assert.Equal(3.6e9, option[HwCapabilitiesCalFile.HwCapabilitiesColumn.MaxFreq]);
                Assert.Equal(1.0, option[HwCapabilitiesCalFile.HwCapabilitiesColumn.RFPreamp]);
                Assert.Equal(new[] { "Option503" }, option.Indices);
                var rows = new List<double>();
                option.ItemChanged += (sender, e) => rows.Add(e.Row.MaxFreq);
                // The column setter writes into the chosen row only; the Default row seen through
                // writer keeps 26.5e9 after Update.
                option[HwCapabilitiesCalFile.HwCapabilitiesColumn.MaxFreq] = 7.5e9;
                option.Update();
                Assert.Equal(7.5e9, new HwCapabilitiesCalFile { FileName = "HwCaps", CurrentValueRow = "Option503", DatabaseConnection = local }.GetRow().MaxFreq);
                Assert.Equal(26.5e9, writer.GetRow().MaxFreq);
                option.Refresh();
                option.DoNotify();

                // The master gets an Option503 row with 44e9 through its own instance, so CopyFrom
                // has data to bring over.
                var source = new HwCapabilitiesCalFile { FileName = "HwCaps", CurrentValueRow = "Option503", DatabaseConnection = master };
                source.SetRow("Option503", HwRow(44e9), true);
                source.Update();
                option.CopyFrom(master);
                // The events report 7.5e9 twice before CopyFrom, then the master's 44e9.
                Assert.Equal(new[] { 7.5e9, 7.5e9, 44e9 }, rows);
                // After CopyFrom the local table holds the master's rows, which lack Default, so
                // writer lists no index.
                Assert.Empty(writer.Indices);
                option.Blank();
                Assert.Empty(option.Indices);
            }
        }

        [Fact]
        public void VWMultiplierRowsUseTheValueColumnAndBlankRaisesBlanked()
        {
            using (var master = m_StandIn.NewDatabase(VWTable, "INSERT INTO [VWAtten] VALUES (4, 1, 2, 'Normal', 'x1', 0, 0, 1, 'Peak', 'Swept', 8, 'Room', 25, NULL)"))
            using (var local = m_StandIn.NewDatabase(VWTable, "INSERT INTO [VWAtten] VALUES (1, 50e9, 60e9, 'Alternate', 'x2', 1, 0, 4, 'Max', 'Dif40', 1.5, 'Hot', 55, 0.25)"))
            {
                // With CurrentValueColumn set to Hot, Value is read from the Hot column: 1.5 for
                // row 1 and later 8 for the master's row 4.
                var cal = new VWMultiplierInputAttenuationCalFile { FileName = "VWAtten", CurrentValueColumn = "Hot", DatabaseConnection = local };
                VWRow row = cal[1];
                // Text columns map to enum members by name, and bit 1 in MMM_Multiplier2 reads as
                // Multiplier2Setting.x2.
                Assert.Equal(VWRow.MixerState.Alternate, row.MixingMode);
                Assert.Equal(VWRow.Multiplier1Setting.x2, row.MMM_Multiplier1);
                Assert.Equal(VWRow.Multiplier2Setting.x2, row.MMM_Multiplier2);
                Assert.Equal(VWRow.IFTypeSetting.Dif40, row.IFType);
                Assert.Equal(1.5, row.Value);
                Assert.Equal(0.25, row.DetectorValue);
                Assert.Throws<IndexOutOfRangeException>(() => cal[2]);

                var changes = new List<int>();
                cal.ItemChanged += (sender, e) => changes.Add(e.Index);
                // The new Value is written back into the Hot column once the row is assigned, as
                // the reread of 2.5 shows.
                row.Value = 2.5;
                row.AttenuationType = VWRow.AttenuationTypeSetting.Min;
                cal[1] = row;
                Assert.False(cal.SetRow(2, row, false));
                Assert.True(cal.SetRow(2, new VWRow(1, 2, VWRow.MixerState.Mix322_5, VWRow.Multiplier1Setting.x0, VWRow.Multiplier2Setting.x1, VWRow.Multiplier2Setting.x2,
                    2, VWRow.AttenuationTypeSetting.Peak, VWRow.IFTypeSetting.DifH1G, 3.5, VWRow.TemperatureTypeSetting.Cold, -10, 0), true));
                Assert.Equal(new[] { 1, 2 }, cal.Indices.OrderBy(i => i));
                cal.Update();

                var reread = new VWMultiplierInputAttenuationCalFile { FileName = "VWAtten", CurrentValueColumn = "Hot", DatabaseConnection = local };
                Assert.Equal(2.5, reread[1].Value);
                Assert.Equal(VWRow.AttenuationTypeSetting.Min, reread[1].AttenuationType);
                // x2 written to VDubbya_Multiplier3 reads back as x2, matching the bit mapping of
                // the other multiplier column.
                Assert.Equal(VWRow.Multiplier2Setting.x2, reread[2].VDubbya_Multiplier3);
                Assert.Equal(-10.0, reread[2].Temperature);
                reread.Refresh();

                cal.DoNotify();
                cal.CopyFrom(master);
                // The events are 1 from the indexer write, 2 from the insert, 1 and 2 from
                // DoNotify, and 4 from CopyFrom; the refused SetRow raises none.
                Assert.Equal(new[] { 1, 2, 1, 2, 4 }, changes);
                Assert.Equal(8.0, reread[4].Value);
                bool blanked = false;
                // The Blanked handler takes only the sender, and Blank raises it as well as
                // emptying the table.
                cal.Blanked += sender => blanked = true;
                cal.Blank();
                Assert.True(blanked);
                Assert.Empty(reread.Indices);
            }
        }
    }
}
