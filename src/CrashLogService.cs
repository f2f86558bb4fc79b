/*
 * Writes exception reports to timestamped text files in a per-user local folder, keeps only the
 * newest 50 after each write, and lets callers list or delete them. WriteLog builds a header,
 * appends the exception chain through AppendException, saves the file and then calls TrimOldLogs.
 * TrimOldLogs and ListLogs both depend on the file-name format, where sorting names in descending
 * order puts the newest log first. Every method catches its own I/O errors, so callers get null,
 * an empty list or nothing instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AegisSecurityUI
{
    // Crash diagnostics are plain local files in
    // %LOCALAPPDATA%\AEGIS Blackwall\crash-logs\; only the 50 newest are kept.
    // The user can list them or clear them.
    internal static class CrashLogService
    {
        internal static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AEGIS Blackwall",
            "crash-logs");

        internal static string WriteLog(string source, Exception ex)
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    Directory.CreateDirectory(LogDirectory);
                }

                // The year-to-millisecond stamp is zero-padded, so names compare in the same order
                // as the times they record. This lets a plain descending sort of names list the
                // newest log first.
                string fileName = "crash-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt";
                string path = Path.Combine(LogDirectory, fileName);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("AEGIS Blackwall crash log");
                sb.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Source: " + source);
                sb.AppendLine("This file stays on this PC. It is never uploaded or transmitted by AEGIS.");
                sb.AppendLine(new string('-', 60));

                AppendException(sb, ex);

                // UTF8Encoding(false) writes no byte-order mark. Trimming runs only after this
                // write succeeds, so a failed write leaves the existing logs untouched.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                TrimOldLogs();
                return path;
            }
            catch
            {
                // Never let crash logging itself crash the crash handler.
                return null;
            }
        }

        private static void AppendException(StringBuilder sb, Exception ex)
        {
            int depth = 0;
            // Walks the InnerException chain but stops after 8 levels, so a very deep chain still
            // gives a bounded file. If ex is null, nothing is written after the header.
            while (ex != null && depth < 8)
            {
                sb.AppendLine((depth == 0 ? "Exception: " : "Inner exception: ") + ex.GetType().FullName);
                sb.AppendLine("Message: " + ex.Message);
                sb.AppendLine("Stack trace:");
                sb.AppendLine(ex.StackTrace ?? "(none)");
                sb.AppendLine();
                ex = ex.InnerException;
                depth++;
            }
        }

        private static void TrimOldLogs()
        {
            try
            {
                List<string> files = Directory.GetFiles(LogDirectory, "crash-*.txt")
                    .OrderByDescending(f => f)
                    .ToList();
                // After the newest-first sort, every entry past index 49 is deleted; with 53
                // files, the 3 oldest are removed. If one delete throws, the remaining deletes are
                // silently skipped.
                foreach (string stale in files.Skip(50))
                {
                    File.Delete(stale);
                }
            }
            catch
            {
            }
        }

        internal static List<string> ListLogs()
        {
            try
            {
                if (!Directory.Exists(LogDirectory))
                {
                    return new List<string>();
                }
                return Directory.GetFiles(LogDirectory, "crash-*.txt")
                    .OrderByDescending(f => f)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }

        internal static void ClearLogs()
        {
            try
            {
                // If the folder does not exist, GetFiles throws and the empty catch turns the call
                // into a no-op.
                foreach (string file in Directory.GetFiles(LogDirectory, "crash-*.txt"))
                {
                    File.Delete(file);
                }
            }
            catch
            {
            }
        }
    }
}
