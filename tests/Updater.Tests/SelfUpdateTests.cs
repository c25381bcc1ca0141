/*
 * Checks the two-run self-update. First, a patch flagged ReplaceUpdater must make the run start
 * UpdateInstaller.exe with this process's ID and name, save an updater state pointing at the
 * patch, and leave later patches unapplied. Once the saved state reports that the installer
 * finished, the next run must delete the installer, record both patches, apply the later one and
 * clear the Updater flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UpdaterLib;
using Xunit;

namespace Updater.Tests
{
    public class SelfUpdateTests
    {
        /// <summary>
        /// TestHome.AddPatch compiles this source because its key ends in .exe; the program writes
        /// its arguments, joined by spaces, to installer.args beside its own assembly, turning
        /// backslashes into slashes first.
        /// </summary>
        private const string Installer =
            "class Installer { static void Main(string[] args) { System.IO.File.WriteAllText(" +
            "System.IO.Path.GetDirectoryName(typeof(Installer).Assembly.Location.Replace('\\\\', '/')) + \"/installer.args\", string.Join(\" \", args)); } }";

        [Fact]
        public void UpdaterPatchStartsTheInstallerAndTheNextRunFinishes()
        {
            using (TestHome home = new TestHome())
            {
                string args = Path.Combine(TestHome.Home, "installer.args");
                File.Delete(args);
                File.Delete(Path.Combine(TestHome.Home, "after.txt"));
                UpdatePackage updaterPatch = home.AddPatch("2.0.0.1", "UpdaterPatch", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc),
                    new Dictionary<string, string> { { "UpdateInstaller.exe", Installer } });
                updaterPatch.ReplaceUpdater = true;
                home.AddPatch("2.0.0.2", "After", new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc), new Dictionary<string, string> { { "after.txt", "after" } });

                new UpdaterProcess().Update(true, true);

                // The installer runs as a separate process, so the test polls up to 100 times at
                // 100 ms, 10 seconds in all.
                for (int i = 0; i < 100 && !File.Exists(args); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Process self = Process.GetCurrentProcess();
                // Expected text is the process ID, a space, then the process name, as written by
                // the installer running from Home.
                Assert.Equal(self.Id + " " + self.ProcessName, File.ReadAllText(args));
                UpdaterState state = new Operations().LoadUpdaterStateConfiguration(Configuration.UpdaterStateFilePath, null);
                Assert.True(state.Updater);
                Assert.Equal(updaterPatch.UpdateURL, state.UpdateURL);
                // The later patch must not be applied while the updater is being replaced.
                Assert.False(File.Exists(Path.Combine(TestHome.Home, "after.txt")));

                // What the installer leaves when it has done its work.
                state.UpdateInstalled = true;
                new Operations().SaveUpdaterStateConfiguration(Configuration.UpdaterStateFilePath, state);

                new UpdaterProcess().Update(false, true);

                Assert.False(File.Exists(Configuration.UpdateInstallerExePath));
                Assert.Equal(new[] { "2.0.0.1", "2.0.0.2" }, new Operations().GetInstalledUpdatesById(Configuration.UpdateHistoryFilePath));
                Assert.True(File.Exists(Path.Combine(TestHome.Home, "after.txt")));
                Assert.False(new Operations().LoadUpdaterStateConfiguration(Configuration.UpdaterStateFilePath, null).Updater);
            }
        }
    }
}
