/*
 * Checks how an installing run weighs a patch's database dependencies against the server whose
 * folder DLIB_SERVER_PATH names. If the server's build and installed patches meet the
 * dependencies, the patch is applied and recorded. If the server is absent, too old or lacks a
 * needed patch, the patch is not applied: it goes to the missing list with the reason, and the
 * updater state still gets a new LastUpdate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UpdaterLib;
using Xunit;

namespace Updater.Tests
{
    public class DependencyTests
    {
        /// <summary>A patch that needs database build 3.0.0.0 and patch 3.0.0.1 on it; the server's folder holds the given build and history.</summary>
        private static UpdatePackage DependentPatch(TestHome home, string serverBuild, string installedOnServer)
        {
            // Home is not cleared between tests, so a marker left by an earlier run is deleted
            // first.
            File.Delete(Path.Combine(TestHome.Home, "dependent.txt"));
            UpdatePackage patch = home.AddPatch("2.0.0.1", "Dependent", new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc), new Dictionary<string, string> { { "dependent.txt", "x" } });
            patch.UpdateDependencies = new Dependencies { MinRequiredDLibBuild = "3.0.0.0", DLibDependencies = new List<string> { "3.0.0.1" } };
            // AddPatch already published the list before the dependencies were set, so the list is
            // published again to carry them.
            home.Publish();
            // A null build leaves DLIB_SERVER_PATH as TestHome cleared it, so the server has no
            // folder at all.
            if (serverBuild != null)
            {
                string server = Path.Combine(home.Repository, "server");
                Directory.CreateDirectory(Path.Combine(server, "Data", "AutoUpdate"));
                // The trailing newline is harmless because DLibServer.GetDatabaseBuildNumber trims
                // the file's text.
                File.WriteAllText(Path.Combine(server, "BuildNumber.txt"), serverBuild + "\n");
                // DLibServer.GetInstalledUpdates reads this file, so the server seems to hold just
                // this one patch.
                new Operations().SaveAutoUpdatePackageData(Path.Combine(server, "Data", "AutoUpdate", "updateHistory.xml"),
                    new List<UpdatePackage> { new UpdatePackage { PatchID = installedOnServer } });
                Environment.SetEnvironmentVariable("DLIB_SERVER_PATH", server);
            }
            return patch;
        }

        [Theory]
        [InlineData("3.0.0.0")]
        [InlineData("10.0.0.0")]
        public void PatchIsAppliedWhenTheServerMeetsItsDependencies(string serverBuild)
        {
            using (TestHome home = new TestHome())
            {
                DependentPatch(home, serverBuild, "3.0.0.1");

                new UpdaterProcess().Update(true, true);

                Assert.True(File.Exists(Path.Combine(TestHome.Home, "dependent.txt")));
                Assert.Equal(new[] { "2.0.0.1" }, new Operations().GetInstalledUpdatesById(Configuration.UpdateHistoryFilePath));
            }
        }

        [Theory]
        [InlineData(null, null, "database server that you are currently using is offline")]
        [InlineData("2.9.0.0", "3.0.0.1", "minimum required database server build number is: 3.0.0.0")]
        [InlineData("3.0.0.0", "2.9.0.0", "missing the following update(s): 3.0.0.1")]
        public void PatchIsRecordedWithTheReasonWhenTheServerFallsShort(string serverBuild, string installedOnServer, string reason)
        {
            using (TestHome home = new TestHome())
            {
                // Taken before the run, so the later LastUpdate check proves this run wrote the
                // state.
                DateTime start = DateTime.UtcNow;
                DependentPatch(home, serverBuild, installedOnServer);

                new UpdaterProcess().Update(true, true);

                Assert.False(File.Exists(Path.Combine(TestHome.Home, "dependent.txt")));
                Assert.Empty(new Operations().GetInstalledUpdatesById(Configuration.UpdateHistoryFilePath));
                UpdatePackage missing = Assert.Single(TestHome.Missing());
                Assert.Equal("2.0.0.1", missing.PatchID);
                Assert.Contains(reason, missing.Message);
                Assert.True(new Operations().LoadUpdaterStateConfiguration(Configuration.UpdaterStateFilePath, null).LastUpdate >= start);
            }
        }
    }
}
