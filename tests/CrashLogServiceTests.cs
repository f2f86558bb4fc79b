/*
 * Tests that crash logs record the source, exception type, message and inner exception, that they
 * are listed newest first, pruned to fifty and fully cleared. The constructor empties the log
 * folder so each test counts only its own files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AegisSecurityUI.Tests
{
    public class CrashLogServiceTests
    {
        public CrashLogServiceTests()
        {
            CrashLogService.ClearLogs();
        }

        [Fact]
        public void WriteLog_RecordsSourceMessageAndInnerChain_AndListsNewestFirst()
        {
            string first = CrashLogService.WriteLog("First", new Exception("older"));
            Thread.Sleep(5);
            Exception inner = new ArgumentException("inner cause");
            string second = CrashLogService.WriteLog("Dispatcher.UnhandledException", new InvalidOperationException("outer failure", inner));

            string text = File.ReadAllText(second);
            Assert.Contains("Source: Dispatcher.UnhandledException", text);
            Assert.Contains("Exception: System.InvalidOperationException", text);
            Assert.Contains("Message: outer failure", text);
            Assert.Contains("Inner exception: System.ArgumentException", text);
            Assert.Contains("Message: inner cause", text);
            Assert.Equal(new[] { second, first }, CrashLogService.ListLogs());
        }

        [Fact]
        public void WriteLog_KeepsOnlyTheFiftyNewest()
        {
            Directory.CreateDirectory(CrashLogService.LogDirectory);
            // 55 old logs with seconds 00 to 54, plus one new log, make 56. Keeping fifty drops
            // the six oldest, 00 to 05, so 06 is the oldest one left.
            for (int i = 0; i < 55; i++)
            {
                File.WriteAllText(Path.Combine(CrashLogService.LogDirectory, "crash-20200101-0000" + i.ToString("00") + "-000.txt"), "old");
            }

            string newest = CrashLogService.WriteLog("Test", new Exception("boom"));

            var logs = CrashLogService.ListLogs();
            Assert.Equal(50, logs.Count);
            Assert.Equal(newest, logs[0]);
            Assert.DoesNotContain(logs, path => Path.GetFileName(path) == "crash-20200101-000005-000.txt");
            Assert.Contains(logs, path => Path.GetFileName(path) == "crash-20200101-000006-000.txt");
        }

        [Fact]
        public void ClearLogs_RemovesEveryLog()
        {
            CrashLogService.WriteLog("Test", new Exception("boom"));

            CrashLogService.ClearLogs();

            Assert.Empty(CrashLogService.ListLogs());
            // Checks the disk as well as ListLogs.
            Assert.Empty(Directory.GetFiles(CrashLogService.LogDirectory, "crash-*.txt"));
        }
    }
}
