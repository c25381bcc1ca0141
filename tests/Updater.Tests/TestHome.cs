using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using UpdaterLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    /// <summary>
    /// The program's folder (where UpdaterLib.dll lies) and a file:// patch repository, laid anew for each test.
    /// </summary>
    public class TestHome : IDisposable
    {
        public static readonly string Home = Configuration.HomeFolder;
        /// <summary>
        /// The GUID in "N" format is 32 hex digits without hyphens, so each TestHome gets a
        /// repository folder of its own.
        /// </summary>
        public readonly string Repository = Path.Combine(Path.GetTempPath(), "repo_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Publish writes exactly this list, and AddPatch returns the very object it adds, so a
        /// test that changes a returned patch must call Publish again.
        /// </summary>
        public readonly List<UpdatePackage> Patches = new List<UpdatePackage>();

        public TestHome()
        {
            // Tests run with no database server unless they set this variable themselves.
            Environment.SetEnvironmentVariable("DLIB_SERVER_PATH", null);
            // Removes whatever an earlier test left under Data before the AutoUpdate folder is
            // made again.
            if (Directory.Exists(Home + "/Data"))
            {
                Directory.Delete(Home + "/Data", true);
            }
            Directory.CreateDirectory(Configuration.AutoUpdatePath);
            Directory.CreateDirectory(Repository);
            File.WriteAllText(Path.Combine(Home, "Product.xml"), "<Product><Code>EM</Code><BuildNumber>2.0.0.0</BuildNumber></Product>");
            // By default, automatic check is on and automatic install is off.
            SaveConfig(Repository, true, false);
        }

        public static AutoUpdateConfiguration SaveConfig(string repository, bool check, bool install)
        {
            AutoUpdateConfiguration config = new AutoUpdateConfiguration
            {
                PatchRepository = new Uri(repository + "/").AbsoluteUri,
                UpdateInfoFile = "UpdateInfo.xml.gz",
                CheckUpdatesAutomatically = check,
                InstallUpdatesAutomatically = install,
                ProductCodeFile = "Product.xml",
                ProductCodeXPath = "/Product/Code",
                BuildNumberFile = "Product.xml",
                BuildNumberXPath = "/Product/BuildNumber",
                UpdatesNotificationServerName = "localhost",
                UpdatesNotificationServerPort = "25",
                UpdatesNotificationEmailFrom = "updater@localhost",
                UpdatesNotificationEmailTo = "admin@localhost",
            };
            new Operations().SaveAutoUpdateConfiguration(Configuration.UpdateConfigFilePath, config);
            return config;
        }

        /// <summary>Adds a patch entry; with files, also a cab holding folder {name}/ with them, published in the repository.</summary>
        public UpdatePackage AddPatch(string patchId, string name, DateTime date, Dictionary<string, string> files = null, string productCode = "EM")
        {
            // The lists start empty so that tests can add process names to RestartProcesses.
            UpdatePackage patch = new UpdatePackage
            {
                ProductCode = productCode, Name = name, PatchID = patchId, FileName = name + ".cab",
                UpdateURL = new Uri(Path.Combine(Repository, name + ".cab")).AbsoluteUri,
                RestartProcesses = new List<string>(), RestartServices = new List<string>(), UpdateDate = date,
            };
            // A patch without files gets an entry but no cab, size or hash.
            if (files != null)
            {
                // Files go under src_{name}/{name}, so paths inside the cab begin with the patch
                // name, as in Forced/sub/forced.txt.
                string work = Path.Combine(Repository, "src_" + name);
                foreach (KeyValuePair<string, string> file in files)
                {
                    // Makes the folders that keys such as sub/x.txt need.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, name, file.Key)));
                    if (file.Key.EndsWith(".exe"))
                    {
                        // A program given as C# source, compiled into the cab.
                        File.WriteAllText(Path.Combine(work, name, file.Key + ".cs"), file.Value);
                        // The .cs source stays in the work folder, because only the keys are
                        // packed into the cab.
                        Run("mcs", "-out:\"" + Path.Combine(work, name, file.Key) + "\" \"" + Path.Combine(work, name, file.Key + ".cs") + "\"", work);
                        continue;
                    }
                    File.WriteAllText(Path.Combine(work, name, file.Key), file.Value);
                }
                string cab = Path.Combine(Repository, patch.FileName);
                Run("gcab", "-c \"" + cab + "\" " + string.Join(" ", files.Keys.Select(f => "\"" + name + "/" + f + "\"")), work);
                // Size and hash are taken from the finished cab; the hash is uppercase hex with
                // the hyphens of BitConverter.ToString removed.
                patch.UpdateSize = new FileInfo(cab).Length;
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(cab))
                {
                    patch.SHA256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                }
            }
            Patches.Add(patch);
            // Publishing on every add keeps the repository's list in step with Patches.
            Publish();
            return patch;
        }

        public void Publish()
        {
            // File.Create replaces any earlier list; the content is List<UpdatePackage> as XML,
            // compressed with gzip.
            using (GZipStream zip = new GZipStream(File.Create(Path.Combine(Repository, "UpdateInfo.xml.gz")), CompressionMode.Compress))
            {
                new XmlSerializer(typeof(List<UpdatePackage>)).Serialize(zip, Patches);
            }
        }

        public static void Run(string file, string arguments, string folder)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = folder }))
            {
                process.WaitForExit();
                // A tool that fails to build a cab or program fails the test here instead of
                // later.
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>Compiles a native program at path that notes each start in path.started and sleeps, then starts it.</summary>
        public static Process StartNative(string path)
        {
            string source = path + ".c";
            // The C program appends a line to its argv[0] plus .started on each start, then sleeps
            // for 60 seconds.
            File.WriteAllText(source, "#include <stdio.h>\n#include <string.h>\n#include <unistd.h>\nint main(int c, char **v) { FILE *f = fopen(strcat(v[0], \".started\"), \"a\"); fputs(\"started\\n\", f); fclose(f); sleep(60); return 0; }\n");
            Run("gcc", "-o \"" + path + "\" \"" + source + "\"", Home);
            Process process = Process.Start(path);
            // Polls up to 50 times at 100 ms, 5 seconds in all, so the first start has been noted
            // before the test goes on.
            for (int i = 0; i < 50 && !File.Exists(path + ".started"); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return process;
        }

        public static List<UpdatePackage> Missing()
        {
            return new Operations().LoadMissingUpdates(Configuration.UpdatesMissingFilePath);
        }

        public void Dispose()
        {
            // Anything built in the repository, such as the esmui program, is deleted with it.
            Directory.Delete(Repository, true);
        }
    }
}
