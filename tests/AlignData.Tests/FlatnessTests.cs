/*
 * Checks how flatness parameters are derived from a signal-route configuration, and how their
 * equality and hash codes treat attenuation and gain depending on auto gain mode. Also checks how
 * the configuration copies itself and how a data table is traced to the diagnostics listeners.
 */
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using Agilent.SAPhysics.AlignData;
using Keysight.Physics;
using Xunit;

namespace AlignData.Tests
{
    public class FlatnessTests
    {
        [Fact]
        public void ParametersFromConfigFollowTheRouteAndTheSAttenRule()
        {
            // At band 3, with the preamp argument true, the mixing mode and IF frequency arguments
            // are replaced by NotSet and -1. DC coupling is on by default, so AC coupling stays
            // off.
            var config = new FlatnessSignalRouteConfig { EAtten = true, EAttenSetting = 4, SAtten = true, SAttenSetting = 2 };
            var below = new FlatnessParameters(config, 3, true, false, false, (UserSweepTypeEnum)5, 100);
            Assert.False(below.ACCoupling);
            Assert.True(below.Preamp && below.EAtten);
            Assert.Equal(4, below.EAttenValue);
            Assert.Equal(UserSweepTypeEnum.NotSet, below.SMixingMode);
            Assert.Equal(-1, below.SIFFrequency);

            config.DCCoupling = false;
            // At band 7 with DC coupling off, AC coupling turns on and the mixing mode and IF
            // frequency pass through unchanged.
            var above = new FlatnessParameters(config, 7, false, false, false, (UserSweepTypeEnum)5, 100);
            Assert.True(above.ACCoupling);
            Assert.Equal((UserSweepTypeEnum)5, above.SMixingMode);
            Assert.Equal(100, above.SIFFrequency);
            Assert.Contains(":Band=7", above.ToString());
            // ToString writes colon-separated name=value pairs, with AutoFeGain, 0 by default,
            // directly before EAtten.
            Assert.Contains(":AutoFeGain=0:EAtten=True:", above.ToString());
        }

        [Fact]
        public void EqualsIgnoresAttenuationOnlyInAutoGainMode()
        {
            // a and b differ only in attenuation: Equals sees the difference and MajorEquals does
            // not.
            var a = new FlatnessParameters { EAttenValue = 10 };
            var b = new FlatnessParameters(a) { EAttenValue = 20 };
            Assert.False(a.Equals(b));
            Assert.True(a.MajorEquals(b));
            Assert.False(a.Equals(null));

            // Once auto gain mode is on, attenuation no longer counts for Equals, but AutoFeGain
            // still does.
            a.AutoFeGainMode = b.AutoFeGainMode = true;
            Assert.True(a.Equals(b));
            b.AutoFeGain = 3;
            Assert.False(a.Equals(b));

            var c = new FlatnessParameters(a);
            Assert.Equal(a.GetHashCode(), c.GetHashCode());
            c.Band = 2;
            Assert.False(a.MajorEquals(c));

            // Each probe equals the stored key for its own mode and hashes the same, so the
            // dictionary lookup succeeds. In manual mode AutoFeGain 11 versus 99 is ignored; in
            // auto mode EAtten, Preamp and the attenuation values are ignored.
            var manual = new FlatnessParameters { AutoFeGain = 11 };
            var auto = new FlatnessParameters { AutoFeGainMode = true, EAtten = true, Preamp = true, EAttenValue = 9, MAttenValue = 0 };
            var keys = new Dictionary<FlatnessParameters, string> { { manual, "manual" }, { auto, "auto" } };
            foreach (var equal in new[] { new FlatnessParameters(manual) { AutoFeGain = 99 }, new FlatnessParameters { AutoFeGainMode = true } })
            {
                var stored = equal.AutoFeGainMode ? auto : manual;
                Assert.True(stored.Equals(equal));
                Assert.Equal(stored.GetHashCode(), equal.GetHashCode());
                Assert.True(keys.TryGetValue(equal, out string found));
                Assert.Equal(equal.AutoFeGainMode ? "auto" : "manual", found);
            }
            // Equal values under different modes compare unequal in both directions.
            var switched = new FlatnessParameters(manual) { AutoFeGainMode = true };
            Assert.False(manual.Equals(switched));
            Assert.False(switched.Equals(manual));
        }

        [Fact]
        public void ConfigCopyFromCopiesEveryFieldAndIgnoresNull()
        {
            var source = new FlatnessSignalRouteConfig { Presel = true, MAttenSetting = 12, DCCoupling = false, AutoFeGain = 7, SAttenSetting = 3 };
            var target = new FlatnessSignalRouteConfig();
            target.CopyFrom(source);
            Assert.True(target.Presel);
            Assert.Equal(12, target.MAttenSetting);
            Assert.False(target.DCCoupling);
            Assert.Equal(7, target.AutoFeGain);
            Assert.Equal(3, target.SAttenSetting);

            // A null source leaves the target as it was.
            target.CopyFrom(null);
            Assert.Equal(12, target.MAttenSetting);
        }

        [Fact]
        public void TraceOutWritesEveryValueButSkipsDeletedRows()
        {
            var table = new DataTable("Cal");
            table.Columns.Add("Index", typeof(int));
            table.Columns.Add("Value", typeof(double));
            table.Rows.Add(1, 1.5);
            table.Rows.Add(2, 2.5);
            // AcceptChanges first makes the second row Unchanged, so Delete marks it Deleted and
            // keeps it in Rows. Reading a deleted row's current values throws, so TraceOut must
            // skip it.
            table.AcceptChanges();
            table.Rows[1].Delete();

            var writer = new StringWriter();
            var listener = new TextWriterTraceListener(writer);
            // Trace.Listeners is process-wide, so the listener is removed in finally to keep its
            // output out of other tests.
            Trace.Listeners.Add(listener);
            try
            {
                AlignDataDiag.TraceOut(table);
                Trace.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            string output = writer.ToString();
            // The output starts with the table name, includes 1.5 and omits the deleted row's 2.5.
            Assert.StartsWith("Cal: ", output);
            Assert.Contains("1.5", output);
            Assert.DoesNotContain("2.5", output);
        }
    }
}
