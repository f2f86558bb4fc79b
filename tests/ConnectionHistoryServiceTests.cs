/*
 * Tests for the connection history service, run against its CSV file in the redirected app folder.
 * Each test starts from a deleted file, then writes raw lines or calls RecordSample, and reads
 * back through GetTopProcesses or GetOldestSampleTime. Each line holds "stamp,name,count", and
 * each distinct stamp counts as one check. Tests pass counts 11 through 15 so that no test gets
 * another test's reused answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AegisSecurityUI.Tests
{
    // GetTopProcesses reuses its answer for 30 seconds when asked with the same window and count,
    // so every read below asks for its own count.
    public class ConnectionHistoryServiceTests
    {
        private static readonly string HistoryPath = Path.Combine(TestAppData.AppFolder, "connection-history.csv");

        /// <summary>
        /// xUnit builds a new instance for each test, so this gives every test an empty history.
        /// The folder is created first because File.Delete throws when the directory is missing,
        /// although it does not throw when only the file is missing.
        /// </summary>
        public ConnectionHistoryServiceTests()
        {
            Directory.CreateDirectory(TestAppData.AppFolder);
            File.Delete(HistoryPath);
        }

        /// <summary>
        /// Whole seconds only, so DateTime.Parse(Stamp(t)) yields exactly the time read back from
        /// the file, as the LastSeen and oldest-stamp checks require.
        /// </summary>
        private static string Stamp(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss");
        }

        private static void WriteHistory(params string[] lines)
        {
            File.WriteAllLines(HistoryPath, lines);
        }

        [Fact]
        public void RecordSample_IsReadBackAsOneCheck()
        {
            ConnectionHistoryService.RecordSample(new Dictionary<string, int> { { "chrome", 3 }, { "Teams", 1 } });

            int totalChecks;
            var top = ConnectionHistoryService.GetTopProcesses(TimeSpan.FromDays(1), 11, out totalChecks);

            Assert.Equal(1, totalChecks);
            Assert.Equal(new[] { "chrome", "Teams" }, top.Select(p => p.ProcessName));
            Assert.Equal(3, top[0].TotalConnections);
            Assert.Equal(1, top[0].ChecksSeen);
        }

        [Fact]
        public void GetTopProcesses_RanksByChecksSeenThenConnections()
        {
            DateTime now = DateTime.Now;
            // Two distinct stamps make two checks.
            string first = Stamp(now.AddMinutes(-30)), second = Stamp(now.AddMinutes(-15));
            WriteHistory(
                first + ",steady,1", second + ",steady,1",
                first + ",busy,10",
                second + ",quiet,2");

            int totalChecks;
            var top = ConnectionHistoryService.GetTopProcesses(TimeSpan.FromDays(1), 12, out totalChecks);

            Assert.Equal(2, totalChecks);
            // Trace: steady is seen in 2 checks with 2 connections, busy in 1 with 10, and quiet
            // in 1 with 2. Steady leads despite fewer connections, and busy beats quiet on
            // connections.
            Assert.Equal(new[] { "steady", "busy", "quiet" }, top.Select(p => p.ProcessName));
            Assert.Equal(new[] { "steady" }, ConnectionHistoryService.GetTopProcesses(TimeSpan.FromDays(1), 1, out totalChecks).Select(p => p.ProcessName));
        }

        [Fact]
        public void GetTopProcesses_MergesNamesThatDifferOnlyInCase()
        {
            DateTime now = DateTime.Now;
            string first = Stamp(now.AddMinutes(-30)), second = Stamp(now.AddMinutes(-15));
            // Trace: at the first stamp 2 + 1, at the second 4, so one entry with 7 connections, 2
            // checks and LastSeen at the second stamp.
            WriteHistory(first + ",Chrome,2", first + ",chrome,1", second + ",CHROME,4");

            int totalChecks;
            var activity = Assert.Single(ConnectionHistoryService.GetTopProcesses(TimeSpan.FromDays(1), 13, out totalChecks));

            Assert.Equal(2, activity.ChecksSeen);
            Assert.Equal(7, activity.TotalConnections);
            Assert.Equal(DateTime.Parse(second), activity.LastSeen);
        }

        [Fact]
        public void GetTopProcesses_LeavesOutOldSamplesAndMalformedLines()
        {
            DateTime now = DateTime.Now;
            // Rejected in order: outside the one-day window, no commas, an unparsable date, a
            // non-numeric count, and two fields. totalChecks of 1 shows that the bad-count line
            // adds no check, even though its stamp is valid.
            WriteHistory(
                Stamp(now.AddDays(-2)) + ",old,5",
                "no commas here",
                "yesterday-ish,bad-date,1",
                Stamp(now) + ",bad-count,lots",
                Stamp(now) + ",only-two-fields",
                Stamp(now.AddMinutes(-1)) + ",good,1");

            int totalChecks;
            var top = ConnectionHistoryService.GetTopProcesses(TimeSpan.FromDays(1), 14, out totalChecks);

            Assert.Equal("good", Assert.Single(top).ProcessName);
            Assert.Equal(1, totalChecks);
        }

        [Fact]
        public void RecordSample_CommaInNameCannotShiftTheCount()
        {
            ConnectionHistoryService.RecordSample(new Dictionary<string, int> { { "odd,name\r\n", 4 } });

            int totalChecks;
            var activity = Assert.Single(ConnectionHistoryService.GetTopProcesses(TimeSpan.FromDays(1), 15, out totalChecks));

            // The comma and line breaks must not survive into the stored name, otherwise 4 would
            // no longer be the third field.
            Assert.Equal("odd name", activity.ProcessName);
            Assert.Equal(4, activity.TotalConnections);
        }

        [Fact]
        public void RecordSample_TrimsEntriesOlderThanThirtyDaysOnlyPastTwoMegabytes()
        {
            string old = Stamp(DateTime.Now.AddDays(-40)) + ",old,1";
            string recent = Stamp(DateTime.Now.AddDays(-1)) + ",recent,1";
            WriteHistory(old, recent);

            // The file is small, so the 40-day-old line survives.
            ConnectionHistoryService.RecordSample(new Dictionary<string, int> { { "now", 1 } });
            Assert.Contains(old, File.ReadAllLines(HistoryPath));

            // A 25-character line repeated 2097152 / 25 + 1 = 83887 times, plus newlines, is about
            // 2.1 MB, just past the two-megabyte threshold.
            WriteHistory(Enumerable.Repeat(old, 2 * 1024 * 1024 / old.Length + 1).Concat(new[] { recent }).ToArray());
            ConnectionHistoryService.RecordSample(new Dictionary<string, int> { { "now", 1 } });

            string[] kept = File.ReadAllLines(HistoryPath);
            Assert.DoesNotContain(old, kept);
            Assert.Contains(recent, kept);
            Assert.Contains(kept, line => line.EndsWith(",now,1"));
        }

        [Fact]
        public void GetOldestSampleTime_FindsTheEarliestStamp()
        {
            // The constructor deleted the file, so there is no sample.
            Assert.Null(ConnectionHistoryService.GetOldestSampleTime());

            DateTime oldest = DateTime.Parse(Stamp(DateTime.Now.AddDays(-3)));
            // The "junk" line must be skipped, and the earliest stamp wins regardless of its
            // position in the file.
            WriteHistory(Stamp(DateTime.Now) + ",a,1", "junk", Stamp(oldest) + ",b,1", Stamp(DateTime.Now.AddDays(-1)) + ",c,1");

            Assert.Equal(oldest, ConnectionHistoryService.GetOldestSampleTime());
        }
    }
}
