using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace AegisSecurityUI.Tests
{
    internal static class TestAppData
    {
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));

        // Runs before any test touches either service, whose paths are fixed when they load. The
        // per-user local app-data folder follows XDG_DATA_HOME on Linux, and only when it exists.
        [ModuleInitializer]
        internal static void PointLocalAppDataAtTemporaryFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
            if (!CrashLogService.LogDirectory.StartsWith(Root, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Local app data is not redirected; the tests would touch real files.");
            }
        }

        internal static string AppFolder
        {
            get { return Path.GetDirectoryName(CrashLogService.LogDirectory); }
        }
    }
}
