/*
 * Computes, once, every fixed path the updater uses, all rooted at the folder of the assembly
 * containing this class. The static constructor runs before the first access to any property and
 * fills them with backslash-joined Windows paths. Private setters keep them read-only afterwards,
 * while AutoUpdateConfiguration and Operations.StartProcess resolve relative names against
 * HomeFolder.
 */
using System.IO;
using System.Reflection;

namespace UpdaterLib
{
    public static class Configuration
    {
        static Configuration()
        {
            HomeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // With HomeFolder C:\App this gives C:\App\Data\AutoUpdate, and PatchesFolder becomes
            // C:\App\Data\AutoUpdate\Patches.
            AutoUpdatePath = HomeFolder + @"\Data\AutoUpdate";
            PatchesFolder = AutoUpdatePath + @"\Patches";
            BackupFolder = AutoUpdatePath + @"\Backup";
            UpdateConfigFilePath = AutoUpdatePath + @"\config.xml";
            UpdateHistoryFilePath = AutoUpdatePath + @"\updateHistory.xml";
            UpdatesMissingFilePath = AutoUpdatePath + @"\missingUpdates.xml ";
            UpdaterStateFilePath = AutoUpdatePath + @"\updaterState.xml";

            // Bare file names; the two path properties below prefix them with HomeFolder.
            UpdateInstallerExe = "UpdateInstaller.exe";
            UpdateInstallerBat = "UpdateInstaller.bat";
            UpdateInstallerExePath = HomeFolder + "\\" + Configuration.UpdateInstallerExe;
            UpdateInstallerBatPath = HomeFolder + "\\" + Configuration.UpdateInstallerBat;
        }

        public static string AutoUpdatePath { get; private set; }

        public static string HomeFolder { get; private set; }

        public static string UpdateConfigFilePath { get; private set; }

        public static string UpdateHistoryFilePath { get; private set; }

        public static string UpdatesMissingFilePath { get; private set; }

        public static string UpdaterStateFilePath { get; private set; }

        public static string PatchesFolder { get; private set; }

        public static string BackupFolder { get; private set; }

        public static string UpdateInstallerExe { get; private set; }

        public static string UpdateInstallerBat { get; private set; }

        public static string UpdateInstallerExePath { get; private set; }

        public static string UpdateInstallerBatPath { get; private set; }
    }
}
