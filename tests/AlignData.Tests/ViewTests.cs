/*
 * Tests the array views and items that wrap a BasicCalFile, plus the checksum array over a
 * CheckSumCalFile. Each view is built on a cal file and read by index. Tests stage changes with
 * SetValue on that cal file to show whether a view reads straight through, or keeps its own copy
 * kept current by the file's changes. They also show that a view stops following the file after
 * DisconnectCalFile.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Agilent.SAPhysics.AlignData.CalFileItem;
using Agilent.SAPhysics.AlignData.CalFiles;
using Xunit;

namespace AlignData.Tests
{
    [Collection("StandIn")]
    public class ViewTests
    {
        readonly StandIn m_StandIn;

        public ViewTests(StandIn standIn)
        {
            m_StandIn = standIn;
        }

        SqlConnection Database()
        {
            // Rows are index 0→1.0, 1→2.0, 2→4.0 and 12→12.0, and indices 3 to 11 are absent. The
            // first three values ascend, which the sorted search test needs.
            return m_StandIn.NewDatabase(BasicCalFileTests.CreateTable("Levels"),
                "INSERT INTO [Levels] VALUES (0, 1.0)", "INSERT INTO [Levels] VALUES (1, 2.0)", "INSERT INTO [Levels] VALUES (2, 4.0)", "INSERT INTO [Levels] VALUES (12, 12.0)");
        }

        static BasicCalFile Cal(SqlConnection connection)
        {
            return new BasicCalFile { FileName = "Levels", DatabaseConnection = connection };
        }

        [Fact]
        public void BasicArrayReadsStraightThrough()
        {
            using (var connection = Database())
            {
                var cal = Cal(connection);
                var view = new CalFileBasicArray(cal);
                // The change is staged without Update, yet the view sees it at once, and a missing
                // index reads as NaN.
                cal.SetValue(1, 2.5, false);
                Assert.Equal(2.5, view[1]);
                Assert.True(double.IsNaN(view.GetValue(5)));
            }
        }

        [Fact]
        public void ArrayStartsFromTheCalFileFollowsEventsAndReadsPastItsSize()
        {
            using (var connection = Database())
            {
                var cal = Cal(connection);
                var view = new CalFileArray(cal, 10);
                Assert.Equal(2.0, view[1]);
                Assert.True(double.IsNaN(view[5]));
                cal.SetValue(1, 2.5, false);
                Assert.Equal(2.5, view[1]);
                // 12 is past the size of 10 given above, yet the stored 12.0 is read.
                Assert.Equal(12.0, view[12]);
                view.DisconnectCalFile();
                cal.SetValue(1, 3.0, false);
                // After disconnecting, the view keeps 2.5 and no longer sees the file's change to
                // 3.0.
                Assert.Equal(2.5, view[1]);
            }
        }

        [Fact]
        public void SmartArrayCachesReadsAndFollowsChanges()
        {
            using (var connection = Database())
            {
                var cal = Cal(connection);
                var view = new CalFileSmartArray(cal);
                Assert.Equal(2.0, view[1]);
                // Unlike the other arrays, this one throws for a missing index, and indices lists
                // only the index read so far.
                Assert.Throws<IndexOutOfRangeException>(() => view[5]);
                Assert.Equal(new[] { 1 }, view.indices);
                cal.SetValue(1, 2.5, false);
                Assert.Equal(2.5, view[1]);
                // PreCache loads every stored index, so indices becomes 0, 1, 2 and 12.
                view.PreCache();
                Assert.Equal(new[] { 0, 1, 2, 12 }, view.indices.OrderBy(i => i));
                view.DisconnectCalFile();
                cal.SetValue(2, 5.0, false);
                // The value loaded by PreCache stays 4.0 after disconnecting.
                Assert.Equal(4.0, view[2]);
            }
        }

        [Fact]
        public void SparseArrayCachesNaNAndOnlyUpdatesCachedEntries()
        {
            using (var connection = Database())
            {
                var cal = Cal(connection);
                var view = new CalFileSparseArray(cal);
                // The seeded 9.0 is what index 0 returns, not the stored 1.0.
                view.PreCache(new Dictionary<int, double> { { 0, 9.0 } });
                Assert.Equal(9.0, view[0]);
                Assert.True(double.IsNaN(view[5]));
                // Index 5 was read as NaN just before, and the added value 5.0 now reaches the
                // view.
                cal.SetValue(5, 5.0, true);
                Assert.Equal(5.0, view[5]);
                cal.SetValue(1, 2.5, false);
                Assert.Equal(2.5, view[1]);
                view.DisconnectCalFile();
                cal.SetValue(1, 3.0, false);
                Assert.Equal(2.5, view[1]);
            }
        }

        [Fact]
        public void SortedSearchArraySearchesTheAscendingPrefix()
        {
            using (var connection = Database())
            {
                var cal = Cal(connection);
                var view = new CalFileSortedSearchArray(cal, 3);
                Assert.Equal(3, view.MaxSortSize);
                // MaxSortSize 3 covers the values 1.0, 2.0 and 4.0, and 2.0 is found at index 1.
                Assert.Equal(1, view.BinarySearch(2.0));
                // 3.0 lies between 2.0 at index 1 and 4.0 at index 2, so the interpolated index is
                // 1 + (3 − 2) / (4 − 2) = 1.5.
                Assert.Equal(1.5, view.BinarySearchNearestIndex(3.0));
                // A value above the last sorted value gives its index 2, and a value below the
                // first gives 0.
                Assert.Equal(2, view.BinarySearchNearestIndex(10.0));
                Assert.Equal(0, view.BinarySearchNearestIndex(-1.0));
                cal.SetValue(2, double.NaN, false);
                // A NaN at index 2 shrinks the ascending prefix to indices 0 and 1.
                Assert.Equal(2, view.MaxSortSize);
                cal.SetValue(1, 0.5, false);
                // 0.5 at index 1 is below 1.0 at index 0, so only index 0 remains in order.
                Assert.Equal(1, view.MaxSortSize);
                view.DisconnectCalFile();
                cal.SetValue(1, 2.0, false);
                Assert.Equal(0.5, view[1]);
            }
        }

        [Fact]
        public void SmartCheckSumArrayPreCachesTheTableAndFollowsChanges()
        {
            using (var connection = m_StandIn.NewDatabase("CREATE TABLE [Sums] ([CalIndex] int NOT NULL PRIMARY KEY, [SerialNumber] varchar(500) NULL, [CheckSum] varchar(500) NULL)",
                "INSERT INTO [Sums] VALUES (1, 'S1', 'C1')", "INSERT INTO [Sums] VALUES (2, 'S2', 'C2')"))
            {
                var cal = new CheckSumCalFile { FileName = "Sums", DatabaseConnection = connection };
                var view = new CalFileSmartCheckSumArray(cal);
                view.PreCache();
                Assert.Equal(new[] { 1, 2 }, view.indices.OrderBy(i => i));
                Assert.Equal("C2", view[2].CheckSum);
                Assert.Throws<IndexOutOfRangeException>(() => view[3]);
                cal.SetRow(2, new CheckSumCalFile.CalRow("S2", "C2b"), false);
                Assert.Equal("C2b", view[2].CheckSum);
                view.DisconnectCalFile();
                // Disconnecting this view also empties its indices.
                Assert.Empty(view.indices);
            }
        }

        [Fact]
        public void ItemsReadAndWriteThroughTheCalFileAndCacheWhenEnabled()
        {
            using (var connection = Database())
            {
                var cal = Cal(connection);
                var item = new CalFileDoubleItem(cal, 1, false);
                // The item converts implicitly to double, and setting Value writes through to the
                // cal file.
                double read = item;
                Assert.Equal(2.0, read);
                item.Value = 2.75;
                Assert.Equal(2.75, cal[1]);

                var intItem = new CalFileIntItem(cal, 1, false);
                // IntValue gives 2 for 2.75, so it truncates rather than rounds.
                Assert.Equal(2, intItem.IntValue);
                int truncated = intItem;
                Assert.Equal(2, truncated);

                var cached = new CalFileItem(cal, 2, false);
                cached.EnableCache();
                Assert.Equal(4.0, cached.Value);
                var other = Cal(connection);
                other[2] = 8.0;
                other.Update();
                // The other instance's Update leaves the value read here at 4.0, while the same
                // file's SetValue below does reach it.
                Assert.Equal(4.0, cached.Value);
                cal.SetValue(2, 6.0, false);
                Assert.Equal(6.0, cached.Value);
            }
        }
    }
}
