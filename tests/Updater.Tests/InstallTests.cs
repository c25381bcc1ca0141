/*
 * Runs UpdaterProcess.Update end to end against cabs that TestHome builds and places in a file
 * repository. The tests cover copying files into the program's folder with a backup of replaced
 * files, running the patch's batch file, and recording history and config. They also cover a copy
 * that fails, automatic install held back while a process named esmui runs, a bad hash, and
 * falling back to local copies. Finally, a process the patch names must be stopped and started
 * again.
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
    public class InstallTests
    {
        private static readonly DateTime Date = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each patch overwrites replaced.txt, adds sub/{mark}.txt holding the mark, and carries a
        /// batch file whose only command writes {mark}.bat.txt; for example, Files("forced") yields
        /// sub/forced.txt and forced.bat.txt.
        /// </summary>
        private static Dictionary<string, string> Files(string mark)
        {
            return new Dictionary<string, string>
            {
                { "replaced.txt", "new" },
                { "sub/" + mark + ".txt", mark },
                { "UpdateInstaller.bat", "echo ran > " + mark + ".bat.txt\n" },
            };
        }

        private static string Beside(string file)
        {
            return Path.Combine(TestHome.Home, file);
        }

        /// <summary>
        /// Home persists across tests, so earlier outputs are removed, and replaced.txt is always
        /// reset to "old" so a test can find that text in the backup.
        /// </summary>
        private static void Clean(params string[] files)
        {
            foreach (string file in files.Concat(new[] { "replaced.txt" }))
            {
                File.Delete(Beside(file));
            }
            File.WriteAllText(Beside("replaced.txt"), "old");
        }

        [Fact]
        public void ForcedInstallCopiesFilesBacksUpRunsTheBatchAndRecordsTheHistory()
        {
            using (TestHome home = new TestHome())
            {
                Clean("sub/forced.txt", "forced.bat.txt");
                home.AddPatch("2.0.0.1", "Forced", Date, Files("forced"));

                new UpdaterProcess().Update(true, true);

                Assert.Equal("forced", File.ReadAllText(Beside("sub/forced.txt")));
                Assert.Equal("new", File.ReadAllText(Beside("replaced.txt")));
                // Exactly one file named replaced.txt must exist anywhere under BackupFolder, and
                // it must hold the pre-install text.
                Assert.Equal("old", File.ReadAllText(Directory.GetFiles(Configuration.BackupFolder, "replaced.txt", SearchOption.AllDirectories).Single()));
                Assert.True(File.Exists(Beside("forced.bat.txt")));
                // The batch file is expected to be removed once it has run.
                Assert.False(File.Exists(Configuration.UpdateInstallerBatPath));
                UpdatePackage installed = new Operations().GetInstalledUpdatesByPackage(Configuration.UpdateHistoryFilePath).Single();
                Assert.Equal("2.0.0.1", installed.PatchID);
                Assert.NotEqual(DateTime.MinValue, installed.InstallDate);
                Assert.True(new Operations().LoadAutoUpdateConfiguration(Configuration.UpdateConfigFilePath).UpdatesInstalled);
            }
        }

        [Fact]
        public void FailedCopyFailsTheInstallAndThePatchIsNotRecorded()
        {
            using (TestHome home = new TestHome())
            {
                // A folder where the patch wants a file makes the copy fail.
                Directory.CreateDirectory(Beside("clash.txt"));
                home.AddPatch("2.0.0.1", "Clash", Date, new Dictionary<string, string> { { "clash.txt", "x" } });

                new UpdaterProcess().Update(true, true);

                // The folder is removed so that later tests, which share Home, can use the name.
                Directory.Delete(Beside("clash.txt"));
                Assert.Empty(new Operations().GetInstalledUpdatesById(Configuration.UpdateHistoryFilePath));
                Assert.False(new Operations().LoadAutoUpdateConfiguration(Configuration.UpdateConfigFilePath).UpdatesInstalled);
            }
        }

        [Fact]
        public void AutomaticInstallRunsUnlessTheUiIsOpen()
        {
            using (TestHome home = new TestHome())
            {
                Clean("sub/auto.txt", "auto.bat.txt");
                // Turns on both automatic check and automatic install; the repository stays the
                // same.
                TestHome.SaveConfig(home.Repository, true, true);
                home.AddPatch("2.0.0.1", "Auto", Date, Files("auto"));
                // While a process named esmui is running, the automatic run must leave the patch
                // uninstalled and list it as missing.
                Process ui = TestHome.StartNative(Path.Combine(home.Repository, "esmui"));
                try
                {
                    new UpdaterProcess().Update(false, false);

                    Assert.False(File.Exists(Beside("sub/auto.txt")));
                    Assert.Equal(new[] { "2.0.0.1" }, TestHome.Missing().ConvertAll(p => p.PatchID));
                }
                finally
                {
                    // Waiting for the exit ensures the process is gone before the second run looks
                    // for it.
                    ui.Kill();
                    ui.WaitForExit();
                }

                // The same call, with esmui gone, must now install the patch and leave the missing
                // list empty.
                new UpdaterProcess().Update(false, false);

                Assert.True(File.Exists(Beside("sub/auto.txt")));
                Assert.Empty(TestHome.Missing());
            }
        }

        [Fact]
        public void PatchWithWrongHashIsDeletedAndNothingIsApplied()
        {
            using (TestHome home = new TestHome())
            {
                Clean("sub/bad.txt");
                // A hash of "00" cannot match the cab, and the list must be published again
                // because it was set after AddPatch.
                home.AddPatch("2.0.0.1", "Bad", Date, Files("bad")).SHA256 = "00";
                home.Publish();

                new UpdaterProcess().Update(true, true);

                // The downloaded cab with the wrong hash must be deleted from PatchesFolder.
                Assert.False(File.Exists(Path.Combine(Configuration.PatchesFolder, "Bad.cab")));
                Assert.False(File.Exists(Beside("sub/bad.txt")));
                Assert.Empty(new Operations().GetInstalledUpdatesById(Configuration.UpdateHistoryFilePath));
            }
        }

        [Fact]
        public void UnreachableRepositoryFallsBackToTheOfflineCopies()
        {
            using (TestHome home = new TestHome())
            {
                Clean("sub/offline.txt");
                home.AddPatch("2.0.0.1", "Offline", Date, Files("offline"));
                Directory.CreateDirectory(Configuration.PatchesFolder);
                // The list and the cab are placed in the updater's own folders, so these local
                // copies are all the run can use.
                File.Copy(Path.Combine(home.Repository, "UpdateInfo.xml.gz"), Path.Combine(Configuration.AutoUpdatePath, "UpdateInfo.xml.gz"));
                File.Copy(Path.Combine(home.Repository, "Offline.cab"), Path.Combine(Configuration.PatchesFolder, "Offline.cab"));
                Directory.Delete(home.Repository, true);
                // The repository is recreated empty so it stays unreachable for patches while
                // Dispose can still delete it.
                Directory.CreateDirectory(home.Repository);

                new UpdaterProcess().Update(true, true);

                Assert.True(File.Exists(Beside("sub/offline.txt")));
                Assert.Equal(new[] { "2.0.0.1" }, new Operations().GetInstalledUpdatesById(Configuration.UpdateHistoryFilePath));
            }
        }

        [Fact]
        public void ListServedNotGzipFallsBackToTheEarlierList()
        {
            using (TestHome home = new TestHome())
            {
                Clean("sub/earlier.txt");
                home.AddPatch("2.0.0.1", "Earlier", Date, Files("earlier"));
                // A checking run first fetches a valid list; then the repository's list is
                // replaced by text that is not gzip.
                new UpdaterProcess().Update(false, true);
                File.WriteAllText(Path.Combine(home.Repository, "UpdateInfo.xml.gz"), "<html>Not found</html>");

                new UpdaterProcess().Update(true, true);

                Assert.True(File.Exists(Beside("sub/earlier.txt")));
            }
        }

        [Fact]
        public void RunningProcessNamedByThePatchIsStoppedAndStartedAgain()
        {
            using (TestHome home = new TestHome())
            {
                Clean("sub/restart.txt", "esmproc.started");
                UpdatePackage patch = home.AddPatch("2.0.0.1", "Restart", Date, Files("restart"));
                // Changing the returned patch changes the published entry only after Publish runs
                // again.
                patch.RestartProcesses.Add("esmproc");
                home.Publish();
                Process running = TestHome.StartNative(Beside("esmproc"));

                new UpdaterProcess().Update(true, true);

                // The updater must stop the running copy, which would otherwise sleep a whole
                // minute.
                Assert.True(running.WaitForExit(5000));
                Assert.True(File.Exists(Beside("sub/restart.txt")));
                // Gives the restarted copy time to write its start line.
                System.Threading.Thread.Sleep(500);
                // Two lines are expected: one from the test's start and one from the updater's
                // restart.
                Assert.Equal(2, File.ReadAllLines(Beside("esmproc.started")).Length);
                // Stops the restarted copy so it does not outlive the test.
                new Operations().KillProcess("esmproc");
            }
        }
    }
}
