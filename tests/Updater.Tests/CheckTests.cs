/*
 * Checks a run of UpdaterProcess.Update(false, true) that only looks for patches and does not
 * install them. The test expects only patches for this product that are newer than its build to be
 * recorded as missing. It also checks the HTML report CreateHtmlEmail builds: missing patches must
 * come before the installed ones, and newlines must become line breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UpdaterLib;
using Xunit;

namespace Updater.Tests
{
    public class CheckTests
    {
        [Fact]
        public void CheckWithoutInstallRecordsOnlyTheProductsNewerPatches()
        {
            using (TestHome home = new TestHome())
            {
                home.AddPatch("1.9.0.0", "Old", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                home.AddPatch("2.0.0.1", "New", new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
                home.AddPatch("2.0.0.2", "Other", new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), productCode: "OTHER");
                home.AddPatch("10.0.0.0", "Major", new DateTime(2026, 4, 1, 0, 0, 0, DateTimeKind.Utc));

                new UpdaterProcess().Update(false, true);

                Assert.Equal(new[] { "2.0.0.1", "10.0.0.0" }, TestHome.Missing().ConvertAll(p => p.PatchID));
                // The updater state file must be written even by a run that installs nothing.
                Assert.True(File.Exists(Configuration.UpdaterStateFilePath));
            }
        }

        [Fact]
        public void ReportsListMissingAndInstalledPatchesAndBreakDependencyLines()
        {
            using (TestHome home = new TestHome())
            {
                UpdatePackage installed = home.AddPatch("2.0.0.1", "Installed", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                home.AddPatch("2.0.0.2", "Missing", new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc));
                new Operations().SaveAutoUpdatePackageData(Configuration.UpdateHistoryFilePath, new List<UpdatePackage> { installed });
                UpdaterProcess updater = new UpdaterProcess();
                updater.Update(false, true);

                string report = updater.CreateHtmlEmail(true, false, string.Empty);
                int installedTable = report.IndexOf("Successfully installed updates");
                // InRange from 0 also proves Missing.cab appears at all, and that it appears
                // before the installed-updates heading.
                Assert.InRange(report.IndexOf("Missing.cab"), 0, installedTable);
                Assert.True(report.IndexOf("Installed.cab") > installedTable);

                Assert.Contains("first<br>second", updater.CreateHtmlEmail(false, true, "first\nsecond"));
            }
        }
    }
}
