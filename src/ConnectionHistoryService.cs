/*
 * Keeps a per-user CSV log of how many connections each process had at each sample, and summarizes
 * that log for display. RecordSample stamps every entry of one sample with the same
 * second-resolution timestamp, appends the lines, then calls TrimOldEntries, which rewrites the
 * file only once it is large. GetTopProcesses reads the whole file, treats each distinct timestamp
 * as one check and ranks processes by how many checks they appeared in. It caches its last answer
 * in static fields for 30 seconds. EscapeCsv and SplitCsv keep every line at exactly three
 * comma-separated fields, and file errors are swallowed rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AegisSecurityUI
{
    /// <summary>
    /// Tracks which processes hold network connections over time without sniffing packets.
    ///
    /// Each time a sample is recorded, every process that currently has at
    /// least one active connection gets one line appended to a small CSV file:
    /// timestamp + process name + how many connections it had at that moment.
    /// Nothing about where the connection went — just which program was talking.
    ///
    /// Once the file passes 2 MB, entries older than 30 days are trimmed so it
    /// can't grow without bounds.
    ///
    /// This is a proxy for "how long has this program been active," not an
    /// exact per-connection record: a program that only connects between two
    /// samples is missed.
    /// </summary>
    internal static class ConnectionHistoryService
    {
        /// <summary>
        /// Per-user local application data folder; every method reads or writes this one file, and
        /// RecordSample creates the folder when it is missing.
        /// </summary>
        private static readonly string HistoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AEGIS Blackwall",
            "connection-history.csv");

        /// <summary>
        /// Last GetTopProcesses result, with the window and take it was computed for; a call with
        /// different arguments recomputes and overwrites all five fields.
        /// </summary>
        private static List<ProcessActivity> cachedProcesses;
        private static int cachedTotalChecks;
        private static DateTime cachedAt = DateTime.MinValue;
        private static TimeSpan cachedWindow;
        private static int cachedTake;
        /// <summary>
        /// Keys are process names and values their connection counts; each entry becomes one line
        /// sharing one timestamp, so each non-empty call adds one check as GetTopProcesses counts
        /// them. A null or empty dictionary leaves the file untouched.
        /// </summary>
        internal static void RecordSample(Dictionary<string, int> connectionCountByProcess)
        {
            if (connectionCountByProcess == null || connectionCountByProcess.Count == 0)
            {
                return;
            }

            try
            {
                string dir = Path.GetDirectoryName(HistoryPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Local time to the second, so two calls within the same second share a stamp and
                // are later counted as a single check.
                string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var lines = new List<string>();
                foreach (var kv in connectionCountByProcess)
                {
                    // For example, key "my,app" with value 4 gives "<stamp>,my app,4", because
                    // EscapeCsv turns the comma into a space and keeps the line at three fields.
                    lines.Add(stamp + "," + EscapeCsv(kv.Key) + "," + kv.Value);
                }

                // UTF-8 without a byte-order mark; AppendAllLines creates the file if it does not
                // exist yet.
                File.AppendAllLines(HistoryPath, lines, new UTF8Encoding(false));
                // Runs after every append, but returns early until the file reaches 2 MB.
                TrimOldEntries();
            }
            catch
            {
            }
        }

        private static void TrimOldEntries()
        {
            try
            {
                if (!File.Exists(HistoryPath))
                {
                    return;
                }

                var info = new FileInfo(HistoryPath);
                // 2 * 1024 * 1024 = 2,097,152 bytes; below that size nothing is read or rewritten.
                if (info.Length < 2 * 1024 * 1024)
                {
                    return;
                }

                DateTime cutoff = DateTime.Now.AddDays(-30);
                var keep = new List<string>();
                foreach (string line in File.ReadAllLines(HistoryPath))
                {
                    int comma = line.IndexOf(',');
                    DateTime t;
                    // A line is kept only if it has a non-empty first field that parses as a time
                    // no older than 30 days; lines with a leading comma, no comma or an unreadable
                    // timestamp are dropped.
                    if (comma > 0 && DateTime.TryParse(line.Substring(0, comma), out t) && t >= cutoff)
                    {
                        keep.Add(line);
                    }
                }

                // Rewrites the whole file with only the kept lines.
                File.WriteAllLines(HistoryPath, keep, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// One ranked row: ChecksSeen is the number of distinct timestamps the process appeared at,
        /// TotalConnections the sum of its counts in the window, LastSeen its latest timestamp.
        /// </summary>
        internal sealed class ProcessActivity
        {
            public string ProcessName { get; set; }
            public int TotalConnections { get; set; }
            public int ChecksSeen { get; set; }
            public DateTime? LastSeen { get; set; }
        }

        /// <summary>
        /// The window reaches back from now, and take caps the rows returned. totalChecks is the
        /// number of distinct timestamps in the window, so a caller can set ChecksSeen against it.
        /// A cache hit returns the same list instance as the previous call.
        /// </summary>
        internal static List<ProcessActivity> GetTopProcesses(TimeSpan window, int take, out int totalChecks)
        {
            // The history file only changes when a sample is recorded — reusing
            // the last answer for up to 30 seconds avoids re-reading and
            // re-aggregating it constantly.
            if (cachedProcesses != null && cachedWindow == window && cachedTake == take
                && (DateTime.Now - cachedAt) < TimeSpan.FromSeconds(30))
            {
                totalChecks = cachedTotalChecks;
                return cachedProcesses;
            }

            // Process names are compared ignoring case here, so "Foo" and "foo" merge into one
            // row; timestamps below are compared exactly.
            var totalConnections = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var checksSeen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var lastSeen = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var distinctTimestamps = new HashSet<string>();
            // Maps each timestamp to the processes already counted for it, so a name repeated
            // under one timestamp adds to TotalConnections every time but to ChecksSeen only once.
            var seenThisCheck = new Dictionary<string, HashSet<string>>();

            try
            {
                if (!File.Exists(HistoryPath))
                {
                    totalChecks = 0;
                    return new List<ProcessActivity>();
                }

                // With a one-hour window, for example, any line stamped more than an hour before
                // now is skipped.
                DateTime cutoff = DateTime.Now - window;

                foreach (string line in File.ReadAllLines(HistoryPath))
                {
                    string[] parts = SplitCsv(line);
                    if (parts.Length < 3)
                    {
                        continue;
                    }

                    DateTime t;
                    if (!DateTime.TryParse(parts[0], out t) || t < cutoff)
                    {
                        continue;
                    }

                    int count;
                    if (!int.TryParse(parts[2], out count))
                    {
                        continue;
                    }

                    string process = parts[1];
                    string stamp = parts[0];
                    distinctTimestamps.Add(stamp);

                    // Worked example: a process with count 2 at stamp A and 3 at stamp B ends with
                    // TotalConnections 5 and ChecksSeen 2.
                    totalConnections[process] = totalConnections.ContainsKey(process) ? totalConnections[process] + count : count;

                    HashSet<string> seenForStamp;
                    if (!seenThisCheck.TryGetValue(stamp, out seenForStamp))
                    {
                        seenForStamp = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        seenThisCheck[stamp] = seenForStamp;
                    }
                    if (seenForStamp.Add(process))
                    {
                        checksSeen[process] = checksSeen.ContainsKey(process) ? checksSeen[process] + 1 : 1;
                    }

                    DateTime existing;
                    if (!lastSeen.TryGetValue(process, out existing) || t > existing)
                    {
                        lastSeen[process] = t;
                    }
                }
            }
            catch
            {
                // A read failure returns an empty list and leaves the cache untouched, so the next
                // call tries the file again.
                totalChecks = 0;
                return new List<ProcessActivity>();
            }

            // Only timestamps with at least one fully valid line inside the window are counted.
            totalChecks = distinctTimestamps.Count;

            // Ranks by checks seen, then by total connections. For example, A with 5 checks and 10
            // connections comes after B with 5 checks and 20. A take of zero or less yields an
            // empty list.
            var result = checksSeen
                .Select(kv => new ProcessActivity
                {
                    ProcessName = kv.Key,
                    TotalConnections = totalConnections.ContainsKey(kv.Key) ? totalConnections[kv.Key] : 0,
                    ChecksSeen = kv.Value,
                    LastSeen = lastSeen.ContainsKey(kv.Key) ? lastSeen[kv.Key] : (DateTime?)null
                })
                .OrderByDescending(p => p.ChecksSeen)
                .ThenByDescending(p => p.TotalConnections)
                .Take(take)
                .ToList();

            cachedProcesses = result;
            cachedTotalChecks = totalChecks;
            cachedWindow = window;
            cachedTake = take;
            cachedAt = DateTime.Now;

            return result;
        }

        /// <summary>
        /// Scans the whole file and ignores any window; returns null when the file is missing, has
        /// no parsable timestamp, or cannot be read.
        /// </summary>
        internal static DateTime? GetOldestSampleTime()
        {
            try
            {
                if (!File.Exists(HistoryPath))
                {
                    return null;
                }

                DateTime? oldest = null;
                foreach (string line in File.ReadAllLines(HistoryPath))
                {
                    int comma = line.IndexOf(',');
                    DateTime t;
                    if (comma > 0 && DateTime.TryParse(line.Substring(0, comma), out t))
                    {
                        if (!oldest.HasValue || t < oldest.Value)
                        {
                            oldest = t;
                        }
                    }
                }
                return oldest;
            }
            catch
            {
                return null;
            }
        }

        private static string EscapeCsv(string value)
        {
            // A null name becomes empty, commas become spaces and line breaks are removed, so one
            // name always stays one field on one line.
            return (value ?? string.Empty).Replace(",", " ").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Splits at the first two commas only, so the third field is everything after the second
        /// comma; a line with fewer than two commas gives an empty array, which callers skip.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            // Expects the exact format written above: timestamp,process,count
            int first = line.IndexOf(',');
            int second = first >= 0 ? line.IndexOf(',', first + 1) : -1;
            if (first < 0 || second < 0)
            {
                return new string[0];
            }
            return new[]
            {
                line.Substring(0, first),
                line.Substring(first + 1, second - first - 1),
                line.Substring(second + 1)
            };
        }
    }
}
