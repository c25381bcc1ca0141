/*
 * Tests two UpdaterLib helpers. One merges the database dependencies of the patches in the history
 * file; the other reads product code and build number from the product file through the
 * configuration's XPaths.
 */
using System.Collections.Generic;
using System.IO;
using UpdaterLib;
using Xunit;

namespace Updater.Tests
{
    public class UpdaterLibTests
    {
        private static UpdatePackage Installed(string patchId, string minBuild, params string[] dependencies)
        {
            return new UpdatePackage { PatchID = patchId, UpdateDependencies = new Dependencies { MinRequiredDLibBuild = minBuild, DLibDependencies = new List<string>(dependencies) } };
        }

        [Fact]
        public void DependenciesKeepTheHighestMinimumBuildAndDropThoseBelowIt()
        {
            using (new TestHome())
            {
                new Operations().SaveAutoUpdatePackageData(Configuration.UpdateHistoryFilePath, new List<UpdatePackage>
                {
                    Installed("1", "2.2", "2.0", "2.3"),
                    Installed("2", "2.1", "2.3", "2.4"),
                    new UpdatePackage { PatchID = "3" },
                });

                // Of the minimums 2.2 and 2.1, 2.2 is kept. Dependency 2.0 is below it and is
                // dropped, the duplicate 2.3 appears once, and 2.4 stays; patch 3 has no
                // dependencies and adds nothing.
                Dependencies dependencies = new Operations().GetDependenciesOfInstalledUpdates(Configuration.UpdateHistoryFilePath);

                Assert.Equal("2.2", dependencies.MinRequiredDLibBuild);
                Assert.Equal(new[] { "2.3", "2.4" }, dependencies.DLibDependencies);

                // As text "2.9" sorts above "2.10", so expecting 2.10 shows the builds are
                // compared as versions, and 2.9 is then dropped as below it.
                new Operations().SaveAutoUpdatePackageData(Configuration.UpdateHistoryFilePath, new List<UpdatePackage> { Installed("4", "2.10", "2.10"), Installed("5", "2.9", "2.9") });
                dependencies = new Operations().GetDependenciesOfInstalledUpdates(Configuration.UpdateHistoryFilePath);

                Assert.Equal("2.10", dependencies.MinRequiredDLibBuild);
                Assert.Equal(new[] { "2.10" }, dependencies.DLibDependencies);
            }
        }

        [Fact]
        public void ProductFileIsReadBesideTheProgramOrGivesAnEmptyString()
        {
            using (TestHome home = new TestHome())
            {
                AutoUpdateConfiguration config = TestHome.SaveConfig(home.Repository, true, false);
                // The leading backslash is expected to be stripped from the stored property when
                // the file is read.
                config.ProductCodeFile = "\\Product.xml";
                // An XPath that matches nothing must give an empty string.
                config.BuildNumberXPath = "/Product/Nothing";

                Assert.Equal("EM", config.GetProductCode());
                Assert.Equal("Product.xml", config.ProductCodeFile);
                Assert.Equal(string.Empty, config.GetBuildNumber());

                // Without the product file, the product code must also be an empty string.
                File.Delete(Path.Combine(TestHome.Home, "Product.xml"));
                Assert.Equal(string.Empty, config.GetProductCode());
            }
        }
    }
}
