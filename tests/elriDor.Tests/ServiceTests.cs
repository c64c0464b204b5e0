/*
 * Starts the built service as a separate mono-service process and follows its lifecycle through
 * SOExec_Logs rows. It waits for seven new START rows, sends SIGTERM, waits for the process to
 * exit, and then expects seven STOP rows after the latest START. RunFolder finds the build output
 * from the test assembly's path, and Wait is the polling helper used for the start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace elriDor.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The built service, hosted by mono-service as the README starts it, runs OnStart (one
        /// START log row per job) and, on SIGTERM, OnStop (one STOP row per job).
        /// </summary>
        [Fact]
        public void ServiceStartsUnderMonoServiceAndStopsOnSigterm()
        {
            // A new lock file name for each run, so this run shares its lock file with no other.
            string lockFile = Path.Combine(Path.GetTempPath(), "elriDor-test-" + Guid.NewGuid().ToString("N") + ".lock");
            int before = Db.Count("select count(*) from SOExec_Logs where eventName = 'START'");
            var host = Process.Start(new ProcessStartInfo("mono", "mono-service.exe -l:" + lockFile + " elriDor.exe") { WorkingDirectory = RunFolder, UseShellExecute = false });
            try
            {
                Assert.True(Wait(() => Db.Count("select count(*) from SOExec_Logs where eventName = 'START'") >= before + 7, 60), "no START rows");
                Assert.Equal(0, Process.Start("kill", "-TERM " + host.Id).WaitForExitCode());
                Assert.True(host.WaitForExit(60000), "the service did not stop");
                // Only STOP rows with ids above the newest START row are counted, which leaves out
                // rows from earlier runs.
                Assert.Equal(7, Db.Count("select count(*) from SOExec_Logs where eventName = 'STOP' and id > (select max(id) from SOExec_Logs where eventName = 'START')"));
            }
            finally
            {
                if (!host.HasExited)
                    host.Kill();
                File.Delete(lockFile);
            }
        }

        /// <summary>The service's build output (src/bin/...), where the README starts it.</summary>
        internal static string RunFolder
        {
            get
            {
                string tests = Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location);
                // For test output in .../bin/Debug/net48 the parent folder is Debug, so the
                // service is looked for under src/bin/Debug/net48.
                string configuration = new DirectoryInfo(tests).Parent.Name;
                return Path.GetFullPath(Path.Combine(tests, "..", "..", "..", "..", "..", "src", "bin", configuration, "net48"));
            }
        }

        internal static bool Wait(Func<bool> condition, int seconds)
        {
            // Checks four times a second. For 60 seconds that makes 240 checks, plus however long
            // the condition itself takes.
            for (int i = 0; i < seconds * 4; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(250);
            }
            return false;
        }
    }
}
