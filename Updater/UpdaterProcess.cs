/*
 * Runs one automatic update cycle: it loads the saved updater state and settings, fetches a
 * gzip-compressed XML list of packages, and picks those dated after the newest installed one. It
 * then downloads each package, checks its SHA-256 hash and size, expands it, stops the affected
 * processes and services, moves files into the home folder with backups, restarts everything and
 * records history. All methods share the instance lists, the patch map and the retry counters, so
 * Update must set the download paths first, and updatesMissing must be filled before packages are
 * installed. A package that replaces the updater is handed to a separate installer, and the state
 * file makes the next run finish the rest. Packages with DLib dependencies query, and if needed
 * update, the DLib server before they are applied.
 */
using System.Collections.Generic;
using System;
using DLibCommon;
using System.Net;
using System.IO;
using System.Web;
using System.Reflection;
using UpdaterLib;
using System.Text;
using System.Web.UI;
using MiscUtils.Progress;
using System.Xml.Serialization;
using System.IO.Compression;
using System.Net.Mail;
using System.Diagnostics;
using System.Security.Cryptography;
using EncryptionModule;
using System.Linq;
using Logger;
using System.Xml;
using System.Web.Configuration;
using System.Runtime.Remoting;

namespace Updater
{
    /// <summary>
    /// One instance carries a single run. Every method reads and writes the fields below, and the
    /// retry counters are decremented in place and reset in only one spot, so a second call on the
    /// same instance starts from whatever the first call left.
    /// </summary>
    public class UpdaterProcess
    {
        /// <summary>
        /// The updates read from the update information file
        /// </summary>
        private List<UpdatePackage> updateInfo;
        /// <summary>
        /// Installed packages from the history file, kept only when they match the product code and
        /// their PatchID compares at or above the configured build number. GetMissingUpdates takes
        /// its date cutoff from the newest UpdateDate in this list.
        /// </summary>
        private List<UpdatePackage> updateHistory;
        /// <summary>
        /// Filled by GetMissingUpdates, which clears and refills this same list object and then
        /// returns a copy sorted by UpdateDate. Callers assign that sorted copy back to this field.
        /// </summary>
        private List<UpdatePackage> updatesMissing;
        private List<UpdatePackage> updatesInstalled;
        /// <summary>
        /// Process names merged from each package's RestartProcesses without duplicates. SaveState
        /// writes the list to the state file so that a run resuming after an updater handoff can
        /// restore it. StopProcedure passes the list by ref to a helper.
        /// </summary>
        private List<string> processesToRestart;
        /// <summary>
        /// Service names collected the same way as the process list. StartProcedure starts them in
        /// reverse list order.
        /// </summary>
        private List<string> servicesToRestart;
        /// <summary>
        /// Patch IDs that the DLib server reports as installed. GetDLibAutoUpdateData replaces the
        /// list on each successful query, and GetDependencies reads it.
        /// </summary>
        private List<string> foreignInstalledUpdates;
        /// <summary>
        /// PatchIDs of packages that carry DLib dependencies or a minimum DLib build. ApplyUpdates
        /// contacts the DLib server only for the packages listed here; the Contains checks keep
        /// each ID in the list once.
        /// </summary>
        private List<string> updatesWithDependencies;
        /// <summary>
        /// Maps each extracted package folder to its package. ApplyUpdates installs by walking this
        /// map. It is filled in the order of updatesMissing, which is sorted by UpdateDate, and
        /// Dictionary.Add throws if the same folder is added twice.
        /// </summary>
        private Dictionary<string, UpdatePackage> downloadedPatches;

        /// <summary>
        /// Replaced in Update by the configuration loaded from disk. SaveChangesAndNotify writes it
        /// back, including any in-memory change made earlier in the run.
        /// </summary>
        private AutoUpdateConfiguration updateConfiguration;
        private Operations commonOp;
        /// <summary>
        /// Persisted between runs. Updater set to true marks a pending updater handoff, and the
        /// next call to Update then takes the resume branch instead of the normal check.
        /// </summary>
        private UpdaterState updateState;

        /// <summary>
        /// Each counter is used with a post-decrement loop, while (n-- &gt; 0). Starting from 3,
        /// the body runs for 3 passes and the counter ends at -1 when no pass breaks out, so a
        /// value below zero is how callers recognise that all retries were used up.
        /// </summary>
        private int configDownloadRetries = 3;
        /// <summary>
        /// Shared by all packages and by the recursive DownloadUpdate calls. It is reset to 3 in
        /// UpdateInstallProcedure only after a package file is present on disk.
        /// </summary>
        private int patchDownloadRetries = 3;
        /// <summary>
        /// SaveState copies this value into the state's Retries on every save, and Update checks
        /// Retries &gt; 0 before relaunching the installer. Nothing in this class decrements it.
        /// </summary>
        private int updaterUpdateRetries = 3;

        /// <summary>
        /// Holds the result of the last ApplyUpdates call made by InstallUpdates, and is set to
        /// false there when StopProcedure fails.
        /// </summary>
        private bool allUpdatesInstalled = true;

        /// <summary>
        /// HtmlWriter email missing updates message.
        /// </summary>
        private StringBuilder missingUpdateDescriptions = new StringBuilder();

        /// <summary>
        /// HtmlWriter email installed updates message.
        /// </summary>
        private StringBuilder installedUpdateDescriptions = new StringBuilder();

        /// <summary>
        /// One ProgressInfo object is reused. DisplayProgressInfo overwrites all of its fields on
        /// each call before handing it to ProgressUtils.
        /// </summary>
        private ProgressInfo progressInfo = new ProgressInfo();
        /// <summary>
        /// Created once by GetProxy, and only when UseProxy is set. Later calls to GetWebClient
        /// reuse it.
        /// </summary>
        private IWebProxy m_proxy = null;
        /// <summary>
        /// One WebClient serves every download. A null Credentials value tells DownloadFile that
        /// GetWebClient has not yet configured it.
        /// </summary>
        private WebClient m_client = new WebClient();

        /// <summary>
        /// Both paths are set at the start of Update. LoadUpdateInfo and GetMissingUpdatesProcedure
        /// read them, so those methods must run after Update has assigned these fields.
        /// </summary>
        private string downloadTo = string.Empty;
        private string downloadToOffline = string.Empty;
        /// <summary>
        /// Set by GetDLibAutoUpdateData from the server. ApplyUpdates compares it with each
        /// package's MinRequiredDLibBuild, before and after a server update.
        /// </summary>
        private string DLibBuildNumber = string.Empty;

        /// <summary>
        /// Before a fresh download, the previous copy of a file is renamed with this suffix. If
        /// every retry fails it can be moved back, and after a verified download it is deleted.
        /// </summary>
        private const string offline = ".offline";
        private const string cabExtension = ".cab";
        /// <summary>
        /// ExecuteBat runs batch files as cmd.exe /c "path", so the shell ends when the script
        /// ends. ExtractFile runs the expand tool on each cab file.
        /// </summary>
        private const string executerPath = "cmd.exe";
        private const string cmdArguments = "/c ";
        private const string expand = "expand";

        /// <summary>
        /// The first subject is used for the regular status report; SaveAndNotify uses the second
        /// one when a DLib dependency blocks a package.
        /// </summary>
        private const string ASSUpdateStatusMessageSubject = "LANDETRO EventsManager - Update Status Report";
        private const string ASSUpdateStatusDependencyMessageSubject = "LANDETRO EventsManager - Failed to install updates";

        /// <summary>
        /// Console and log texts for the DLib check. The {0} slot takes the server host, the build
        /// number or an exception message. The exception texts are appended to the errorMessage
        /// that GetDLibAutoUpdateData builds up.
        /// </summary>
        private const string customerDBInstructionMessage = "The database server [{0}] that you are currently using is not up to date!";
        private const string upgradeWaitMessage = "Please wait while the database server is being updated...";
        private const string failedToUpdateDBServer = "Failed to update database server";
        private const string successfullyUpdatedDB = "Successfully updated database server [{0}]";
        private const string cannotInstallDBDependency = "The update(s) you are trying to install contain dependencies to the database server.";
        private const string pingingDBServer = "Pinging database server {0}...";
        private const string pingSuccessful = "Ping successfull.";
        private const string cannotInstallDBServerOffline = "The update cannot be installed. The database server that you are currently using is offline. In order for the update process to work you need to start your database server.";
        private const string gettingDBBuildNumber = "Get database server {0} build number";
        private const string dbBuildNumberMessage = "Database server build number is: {0}";
        private const string dbMissingMethodException = "\nFailed to get the databases build number. Check error message! The database server is an older version whitch is incompatible with this version of EventsManager.\nIf this is the case, please update your database server.\nError message: {0}";
        private const string dbAssumptionException = "\nFailed to get the databases build number. Check error message!\nAssuming the database server is an older version whitch is incompatible with this version of EventsManager.\nIf this is the case, please update your database server.\nError message: {0}";
        private const string updateInstallFailedDB = "The update cannot be installed. The database server that you are currently using is an older version and must be updated. Please update the database server to the latest version.";
        private const string checkingDBInstalledUpdates = "Get the list of installed updates on the database server.";
        private const string installedUpdatesMissingMethodException = "\nFailed to get installed updates list. Check error message! The database server is an older version whitch is incompatible with this version of EventsManager.\nIf this is the case, please update your database server.\nError message: {0}";
        private const string installedUpdatesDBAssumptionException = "\nFailed to get installed updates list. Check error message!\nAssuming the database server is an older version whitch is incompatible with this version of EventsManager.\nIf this is the case, please update your database server.\nError message: {0}";
        private const string savingChangesNotifyAdmin = "Save changes and notify administrator.";

        /// <summary>
        /// A const is fixed at compile time, so this field gets the full minutes value even though
        /// the const is declared further down. StartDLibUpdater polls for up to this long.
        /// </summary>
        private static readonly TimeSpan dlibWaitInterval = new TimeSpan(0, dlibWaitIntervalInMinutes, 0);
        /// <summary>
        /// The sleep in milliseconds between polls. With a 10 minute window that allows about 120
        /// polls.
        /// </summary>
        private const int dlibWaitTime = 5000;
        private const int dlibWaitIntervalInMinutes = 10;

        /// <summary>
        /// These HTML fragments are written in order by HtmlEmailHeader, the two table builders and
        /// HtmlEmailSignature to make the report body.
        /// </summary>
        private const string StartHtmlTag = "<html>";
        private const string StartHtmlBodyTag = "<body>";
        private const string EndHtmlTag = "</html>";
        private const string EndHtmlBodyTag = "</body>";
        private const string TitleHtmlEmail = "<h1 style=\"font-family:arial;\">LANDETRO EventsManager</h1>";
        private const string ReportHtmlEmail = "<p style=\"margin: 0px;font-size:30px;font-family:arial;\">Update status report</p>";
        private const string UnderlineMessage = "<hr width=100%>";
        private const string MessageBodyHtmlEmail = "<p style=\"font-family:arial;\">You are receiving this email as an administrator of LANDETRO EventsManager. Below is a summary report of the LANDETRO EventsManager automatic updates.</p>";
        private const string BreakMessageBody = "<br>";
        private const string ThanksStatement = "<p style=\"font-family:arial;\"> Thanks and regards<br /> <br /> LANDETRO EventsManager Team</p>";
        private const string TableStartTag = "<table border=\"1\" RULES=NONE FRAME=BOX width=\"100%\">";
        private const string TableEndTag = "</table>";
        private const string TableStartRowTag = "<tr>";
        private const string TableEndRowTag = "</tr>";
        private const string TableMissingUpdateTitle = "<th colspan=\"4\" style=\"background-color:rgb(192,192,192);font-family:arial;\">Missing updates</th>";
        private const string TableInstalledUpdateTitle = "<th colspan=\"4\" style=\"background-color:rgb(192,192,192);font-family:arial;\">Successfully installed updates</th>";
        private const string HeaderMissingUpdates = "<td style=\"background-color:rgb(224,224,224);font-family:arial;\"><b>File Name</b></td><td style=\"background-color:rgb(224,224,224);font-family:arial;\"><b>Created On:</b></td><td style=\"background-color:rgb(224,224,224);font-family:arial;\"><b>Patch ID</b></td><td style=\"background-color:rgb(224,224,224);font-family:arial;\"><b>Description</b></td>";
        private const string HeaderInstalledUpdates = "<td style=\"background-color:rgb(224,224,224);font-family:arial;\"><b>File Name</b></td><td style=\"background-color:rgb(224,224,224);font-family:arial;\"><b>Install Date</b></td><td style=\"background-color:rgb(224,224,224);font-family:arial;\"><b>Patch ID</b></td><td style=\"background-color:rgb(224,224,224);font-family:arial;\"><b>Description</b></td>";
        /// <summary>
        /// Both row templates take four values in this order: file name, date, PatchID and
        /// description. The missing-updates table fills the date with UpdateDate, and the installed
        /// table fills it with InstallDate.
        /// </summary>
        private const string RowValueMissingUpdates = "<td style=\"font-family:arial;\">{0}</td><td style=\"font-family:arial;\">{1}</td><td style=\"font-family:arial;\">{2}</td><td style=\"font-family:arial;\">{3}</td>";
        private const string RowValueInstalledUpdates = "<td style=\"font-family:arial;\">{0}</td><td style=\"font-family:arial;\">{1}</td><td style=\"font-family:arial;\">{2}</td><td style=\"font-family:arial;\">{3}</td>";
        private const string KnowledgeBaseMessage = "<p style=\"font-family:arial;\">For more information on how to install missing updates, refer to our <a href=\"http://kb.example/articles/KBID001447\">Knowledge Base</a></p>";
        private const string StartBoldMessageBody = "<p style=\"font-family:arial;\"><b>";
        private const string EndBoldMessageBody = "</b></p>";

        /// <summary>
        /// Creates every list and the default configuration and state objects, so all fields are
        /// non-null before Update loads the real files.
        /// </summary>
        public UpdaterProcess()
        {
            updateInfo = new List<UpdatePackage>();
            updateHistory = new List<UpdatePackage>();
            updatesMissing = new List<UpdatePackage>();
            updatesInstalled = new List<UpdatePackage>();
            processesToRestart = new List<string>();
            servicesToRestart = new List<string>();
            foreignInstalledUpdates = new List<string>();
            updatesWithDependencies = new List<string>();

            updateConfiguration = new AutoUpdateConfiguration();
            commonOp = new Operations();
            updateState = new UpdaterState();

            downloadedPatches = new Dictionary<string, UpdatePackage>();
        }

        /// <summary>
        /// Update the ESMUI
        /// </summary>
        /// <param name="forceInstallUpdates">Should we download Updates</param>
        /// <param name="ignoreRunningProcesses">Should we ignore checking for running esmui.exe proceess</param>
        public void Update(bool forceInstallUpdates, bool ignoreRunningProcesses)
        {            
            // The state loads first; the current default object is passed in along with the path.
            // The configuration then supplies UpdateInfoFile, from which both download paths below
            // are built.
            updateState = commonOp.LoadUpdaterStateConfiguration(Configuration.UpdaterStateFilePath, updateState);
            updateConfiguration = commonOp.LoadAutoUpdateConfiguration(Configuration.UpdateConfigFilePath);

            
            // the path of the downloaded update information file
            downloadTo = Path.Combine(Configuration.AutoUpdatePath, updateConfiguration.UpdateInfoFile);

            // the path of the offline copy of the update information file
            downloadToOffline = Path.Combine(Configuration.AutoUpdatePath, updateConfiguration.UpdateInfoFile + offline);

            //if this proccess is called from Update.cmd the Install automatically property will adpat based on esmui state
            LANDETROLog.LogInfo("Updater update: {0}", updateState.Updater);
            // Only a plain scheduled run is affected: when the run is neither forced nor told to
            // ignore processes, an open esmui process turns off automatic install. The change is
            // made to the in-memory configuration only.
            if (!forceInstallUpdates && !ignoreRunningProcesses && commonOp.CheckProcessIsOpened("esmui"))
            {
                LANDETROLog.LogInfo("ESM UI is opened. Initially install updates automatically is set to {0}!", updateConfiguration.InstallUpdatesAutomatically);
                updateConfiguration.InstallUpdatesAutomatically = false;
                LANDETROLog.LogInfo("Install updates automatically is changed to {0}!", updateConfiguration.InstallUpdatesAutomatically);
            }
           
            // Updater false means no updater replacement is pending, so the normal
            // check-and-install path runs. Otherwise this run resumes after the update installer.
            if (!updateState.Updater)
            {
                //Does the updates need to be installaed manually
                LANDETROLog.LogInfo("Manually Install Updates: {0}", forceInstallUpdates);
                // The manual path skips the CheckUpdatesAutomatically setting, and
                // UpdateInstallProcedure(true) refreshes the missing list by itself.
                if (forceInstallUpdates)
                {
                    //It should start a manual update
                    DisplayProgressInfo(11, 0, 0, "Start update!", string.Empty);
                    UpdateInstallProcedure(true);
                }
                else
                {
                    LANDETROLog.LogInfo("Automatically check for update: {0}", updateConfiguration.CheckUpdatesAutomatically);
                    //if we don't need to force install Updates then we will check process again
                    if (updateConfiguration.CheckUpdatesAutomatically)
                    {
                        // Passing true downloads a fresh update information file before the
                        // missing list is computed. On failure, the saved copy is used instead.
                        GetMissingUpdatesProcedure(true);

                        if (updatesMissing.Count != 0)
                        {
                            // On automatic install, UpdateInstallProcedure(false) reuses the
                            // updatesMissing list just computed instead of downloading the
                            // information file again.
                            LANDETROLog.LogInfo("Automatically install updates: {0}", updateConfiguration.InstallUpdatesAutomatically);
                            //Does the updates need to be installed automatically
                            if (updateConfiguration.InstallUpdatesAutomatically)
                            {
                                //If the udates need to be installed automatically we need to check if the udater is updated
                                //So we need to know what updates are missing
                                UpdateInstallProcedure(false);
                            }
                            else
                            {
                                // The missing list must be saved before CreateHtmlEmail runs,
                                // because HtmlTableMissingUpdates writes rows only when
                                // UpdatesMissingFilePath exists. Otherwise the report would show
                                // an empty table.
                                SaveState(DateTime.UtcNow, false, string.Empty, string.Empty, false);
                                commonOp.SaveAutoUpdatePackageData(Configuration.UpdatesMissingFilePath, updatesMissing);
                                if (updateConfiguration.SendAlertsToAdministrator)
                                {
                                    string messageBody = CreateHtmlEmail(true, false, string.Empty);
                                    SendMail(ASSUpdateStatusMessageSubject, messageBody, true);
                                }
                            }
                        }
                        else
                        {
                            // Even with nothing missing, the state is saved so that LastUpdate
                            // records this check, with Updater cleared.
                            SaveState(DateTime.UtcNow, false, string.Empty, string.Empty, false);
                        }
                    }
                    else
                    {
                        SaveState(DateTime.UtcNow, false, string.Empty, string.Empty, false);                        
                    }
                }
            }
            else
            {
                // Every SaveState call in this class writes UpdateInstalled as false. A true value
                // here therefore comes from the state file as it stands on disk when this run
                // starts.
                LANDETROLog.LogInfo("Updater update installed: {0}", updateState.UpdateInstalled);
                if (updateState.UpdateInstalled)
                {
                    // A copy of the installer executable left at UpdateInstallerExePath is stopped
                    // if it is still running and then deleted before the remaining packages are
                    // handled.
                    if (File.Exists(Configuration.UpdateInstallerExePath))
                    {
                        if (commonOp.CheckProcessIsOpened(Path.GetFileNameWithoutExtension(Configuration.UpdateInstallerExe)))
                        {
                            commonOp.KillProcess(Path.GetFileNameWithoutExtension(Configuration.UpdateInstallerExe));
                        }
                        // Clearing the attributes keeps a read-only flag from making File.Delete
                        // fail.
                        File.SetAttributes(Configuration.UpdateInstallerExePath, FileAttributes.Normal);
                        // Allows up to 5 delete attempts, each after a one-second pause. The
                        // logged retry counts run 4, 3, 2, 1, 0. A successful delete reaches the
                        // break; a failed one logs and loops.
                        int deleteRetries = 5;
                        while (deleteRetries-- > 0)
                        {
                            System.Threading.Thread.Sleep(1000);
                            try
                            {
                                LANDETROLog.LogInfo("Delete file {0}, Retries = {1}", Configuration.UpdateInstallerExePath, deleteRetries);
                                File.Delete(Configuration.UpdateInstallerExePath);
                            }
                            catch (Exception ex)
                            {
                                LANDETROLog.LogWarning("Cannot delete file {0}, {1}", Configuration.UpdateInstallerExePath, ex.Message);
                                continue;
                            }
                            break;
                        }
                    }
                    //check if all updates were marked as installed
                    updateInfo = LoadUpdateInfo(updateConfiguration.GetProductCode());
                    // LoadUpdateHistory clears and refills the updateHistory field and returns
                    // that same list, so this assignment keeps the same object.
                    updateHistory = LoadUpdateHistory(updateConfiguration.GetProductCode());

                    //check if we previously started a manual update, the updateURL variable will have a value 
                    //if we started an automatic update it should be empty
                    foreach (UpdatePackage update in updateInfo)
                    {
                        // SaveState changes UpdateURL only when a missing package's FileName
                        // matches the patch name it is given. So this URL is the one saved when
                        // ApplyUpdates handed off to the installer, and the matching package is
                        // now recorded as installed, with the history file saved on each match.
                        if (updateState.UpdateURL == update.UpdateURL)
                        {
                            update.InstallDate = DateTime.UtcNow;
                            updateHistory.Add(update);
                            commonOp.SaveAutoUpdatePackageData(Configuration.UpdateHistoryFilePath, updateHistory);
                        }
                    }
                     
                    //get the missing updates
                    GetMissingUpdatesProcedure(false);

                    // The restart lists saved before the handoff are merged back, so
                    // StartProcedure can restart what the earlier run stopped.
                    GetRestartEntities(processesToRestart, updateState.RestartProcesses);
                    GetRestartEntities(servicesToRestart, updateState.RestartServices);

                    // This branch downloads nothing. It only queues packages whose extracted
                    // folder already exists from the run before the handoff. Missing packages
                    // without a folder stay missing until a later run.
                    if (updatesMissing.Count != 0)
                    {
                        //get the updates included in missingUpdates
                        List<string> downloadedUpdates = Directory.GetDirectories(Configuration.PatchesFolder).Select(path => Path.GetFileName(path).ToLowerInvariant().Trim()).ToList<string>();
                        //Download & extract missing updates
                        foreach (UpdatePackage update in updatesMissing)
                        {
                            // The folder name is the package file name without its extension,
                            // which matches the path ExtractFile returns for the same cab file.
                            string pathToExtracted = Path.Combine(Configuration.PatchesFolder, Path.GetFileNameWithoutExtension(update.FileName));

                            //#2.4.4.6 - Handle corner case scenario where an update was installed but partially applied
                            //In this scenario, the update is not getting installed even after restarting the machine
                            //We need to check if the downloaded update is also present in missing updates. If it is present, we need to force install it. Currently, the update history does not check the file name for installed updates which leads to this weird corner-case scenario. 
                            if(Directory.Exists(pathToExtracted) && downloadedUpdates.Contains(Path.GetFileNameWithoutExtension(update.FileName).ToLowerInvariant().Trim()))
                            {
                                // Package file names must be unique, because Dictionary.Add throws
                                // on a repeated folder path and the loop has no handler around it.
                                downloadedPatches.Add(pathToExtracted, update);
                            }

                            //if the patch has dependencies, also store those patches
                            if (update.UpdateDependencies != null)
                            {
                                // This is the same dependency bookkeeping as in
                                // UpdateInstallProcedure. A package qualifies through a non-empty
                                // DLibDependencies list or a MinRequiredDLibBuild value, and the
                                // Contains checks add it once.
                                if (update.UpdateDependencies.DLibDependencies != null && update.UpdateDependencies.DLibDependencies.Count > 0 && !updatesWithDependencies.Contains(update.PatchID))
                                {                            
                                    updatesWithDependencies.Add(update.PatchID);
                                }
                                if (!string.IsNullOrEmpty(update.UpdateDependencies.MinRequiredDLibBuild) && !updatesWithDependencies.Contains(update.PatchID))
                                {
                                    updatesWithDependencies.Add(update.PatchID);                                        
                                }
                            }
                        }                        
                    }
                    // updateState.Updater is still true here, so InstallUpdates skips
                    // StopProcedure and applies downloadedPatches straight away.
                    InstallUpdates();
                }
                else
                {
                    LANDETROLog.LogWarning("Updater update was not properly installed. Retries = {0}", updateState.Retries);
                    // Retries is copied from updaterUpdateRetries on every save, and this branch
                    // saves nothing. Whether the installer is launched again therefore depends
                    // only on the value already in the state file.
                    if (updateState.Retries > 0)
                    {
                        // The bool result is not checked. A failure to launch is only logged
                        // inside StartUpdateInstaller.
                        StartUpdateInstaller(Configuration.UpdateInstallerExePath);
                    }
                    else
                    {
                        
                       LANDETROLog.LogError("Failed to install updater update. Retries = {0}", updateState.Retries);
                    }
                }
            }
        }



        /// <summary>
        /// Display the Update Progress on the Console Window
        /// </summary>
        /// <param name="totalTasks"></param>
        /// <param name="finishedTasks"></param>
        /// <param name="progressValue"></param>
        /// <param name="operation"></param>
        /// <param name="secondaryOperation"></param>
        public void DisplayProgressInfo(int totalTasks, int finishedTasks, int progressValue, string operation, string secondaryOperation)
        {
            // Across the class the calls keep totalTasks at 11, with progressValue equal to ten
            // times finishedTasks, for example (2, 20), (6, 60), (7, 70) and (11, 100).
            // StartDLibUpdater is the exception and adds waiting minutes on top of 60.
            progressInfo.TotalTasks = totalTasks;
            progressInfo.FinishedTasks = finishedTasks;
            progressInfo.ProgressValue = progressValue;
            progressInfo.Operation = operation;
            progressInfo.SecondaryOperation = secondaryOperation;
            // The progress object is assigned to the static ProgressUtils before DisplayProgress
            // is called, so the display reads the values set just above.
            ProgressUtils.ProgressInfo = progressInfo;
            ProgressUtils.DisplayProgress();
        }

        /// <summary>
        /// Get missing updates information
        /// </summary>
        /// <param name="downloadPatches"></param>
        public void GetMissingUpdatesProcedure(bool downloadPatches)
        {
            // Any exception, such as a failed File.Move, is only logged. updateInfo, updateHistory
            // and updatesMissing are then left as they were before the call.
            try
            {
                //If {downloadPatches} is true then the procedure is for checking if there any missing updates!
                if (downloadPatches)
                {
                    Console.WriteLine("Get missing updates...");
                    // The current information file becomes the .offline fallback before the
                    // download starts. An older fallback is deleted first, because File.Move
                    // throws when the target already exists.
                    if (File.Exists(downloadTo))
                    {
                        LANDETROLog.LogInfo("Rename file {0} to {1}", downloadTo, downloadToOffline);
                        if (!File.Exists(downloadToOffline))
                            File.Move(downloadTo, downloadToOffline);
                        else
                        {
                            File.Delete(downloadToOffline);
                            File.Move(downloadTo, downloadToOffline);
                        }
                    }
                    LANDETROLog.LogInfo("Download file {0}", updateConfiguration.UpdateInfoDownloadURL());
                    // Counting this first attempt, at most four downloads are made. The loop body
                    // checks results in three passes at most, and the file fetched in the third
                    // pass is not checked before the counter reaches -1.
                    DownloadFile(updateConfiguration.UpdateInfoDownloadURL(), downloadTo);
                    while (configDownloadRetries-- > 0)
                    {
                        //retry the download while retries are left
                        if (File.Exists(downloadTo))
                        {
                            // The whole file is read only to inspect its first two bytes. A
                            // download that is not gzip, such as an error page, fails the header
                            // test.
                            byte[] gzipdata = File.ReadAllBytes(downloadTo);
                            if (TestGzipHeader(gzipdata))
                            {
                                LANDETROLog.LogInfo("Download of file {0} was successful!", downloadTo);
                                // Once the header test passes, the fallback copy is no longer
                                // needed and is removed.
                                if (File.Exists(downloadToOffline))
                                {
                                    LANDETROLog.LogInfo("No need for file {0}!", downloadToOffline);
                                    LANDETROLog.LogInfo("Delete file {0}!", downloadToOffline);
                                    File.Delete(downloadToOffline);
                                }
                                updateInfo = LoadUpdateInfo(updateConfiguration.GetProductCode());
                                // When no package matches this product, the history is not loaded
                                // and updatesMissing keeps its earlier contents. On the normal
                                // paths those are empty, because the constructor or
                                // UpdateInstallProcedure left the list empty.
                                if (updateInfo.Count != 0)
                                {
                                    updateHistory = LoadUpdateHistory(updateConfiguration.GetProductCode());
                                    updatesMissing = GetMissingUpdates(updateInfo, updateHistory);
                                }
                                Console.WriteLine("Found {0} missing updates!", updatesMissing.Count);
                                break;
                            }
                            LANDETROLog.LogWarning("Download failed! Gzip archive is not valid");
                            LANDETROLog.LogWarning("Delete {0}. Try downloading again.", downloadTo);
                            // The rejected file is deleted before the next download. The continue
                            // then starts the next pass, which decrements the counter again.
                            File.Delete(downloadTo);
                            DownloadFile(updateConfiguration.UpdateInfoDownloadURL(), downloadTo);
                            continue;

                        }
                        else
                        {
                            // WebClient errors are swallowed by DownloadFile, so a failed attempt
                            // shows up only as the file being absent.
                            LANDETROLog.LogWarning("Download failed! Download retries is {0}", configDownloadRetries);
                            DownloadFile(updateConfiguration.UpdateInfoDownloadURL(), downloadTo);
                        }
                    }
                    // The counter is below zero only when the loop ran out without a break. A
                    // successful pass leaves it at 0 or higher.
                    if (configDownloadRetries < 0)
                    {
                        Console.WriteLine("Unable to download {0}! Offline update will be performed!", updateConfiguration.UpdateInfoDownloadURL());
                        LANDETROLog.LogInfo("Unable to download {0}! Offline update will be performed!", updateConfiguration.UpdateInfoDownloadURL());
                        // The fallback copy replaces whatever the last download produced.
                        // File.Delete does not throw when downloadTo is absent.
                        if (File.Exists(downloadToOffline))
                        {
                            LANDETROLog.LogInfo("Rename file {0} to {1}", downloadToOffline, downloadTo);
                            File.Delete(downloadTo);
                            File.Move(downloadToOffline, downloadTo);
                        }
                        // If the fallback was absent, this may still load the last unchecked
                        // download. If no file exists at all, the run reports failure and
                        // updatesMissing is left unchanged.
                        if (File.Exists(downloadTo))
                        {
                            updateInfo = LoadUpdateInfo(updateConfiguration.GetProductCode());
                            updateHistory = LoadUpdateHistory(updateConfiguration.GetProductCode());
                            updatesMissing = GetMissingUpdates(updateInfo, updateHistory);
                            Console.WriteLine("Found {0} missing updates!", updatesMissing.Count);
                        }
                        else
                        {
                            DisplayProgressInfo(11, 1, 10, "Update failed!", string.Empty);
                            Console.Write("File {0} does not exists offline update failed!", downloadTo);
                            LANDETROLog.LogInfo("File {0} does not exists offline update failed!", downloadTo);
                        }

                    }
                    // A stale missing-updates file from an earlier run is removed after every
                    // fresh check. Update writes a new one when install is not automatic.
                    if (File.Exists(Configuration.UpdatesMissingFilePath))
                    {
                        LANDETROLog.LogInfo("Delete missing updates file: {0}", Configuration.UpdatesMissingFilePath);
                        File.Delete(Configuration.UpdatesMissingFilePath);
                    }
                }
                else
                {
                    // The non-download path recomputes everything from the information file
                    // already on disk.
                    updateInfo = LoadUpdateInfo(updateConfiguration.GetProductCode());
                    updateHistory = LoadUpdateHistory(updateConfiguration.GetProductCode());
                    updatesMissing = GetMissingUpdates(updateInfo, updateHistory);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Get missing updates failed: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Download and install updates procedure
        /// </summary>
        /// <param name="getMissingPatches"></param>
        public void UpdateInstallProcedure(bool getMissingPatches)
        {
            // Any abort in the loop sets updateDownloaded to false, which skips installation
            // entirely. Packages already extracted stay in the patches folder. updatersCount is
            // only logged.
            string pathToExtracted;
            bool updateDownloaded = true;
            int updatersCount = 0;

            //If the getMissingPatches value is true then we look for updates in UpdateInfo
            //else we just download and install the missing updates
            if (getMissingPatches)
            {
                // The list is cleared first so that, if the information file can be neither
                // downloaded nor restored, the count below is zero and the procedure just reports
                // that it has finished.
                updatesMissing.Clear();
                DisplayProgressInfo(11, 1, 10, "Get missing updates.", string.Empty);

                GetMissingUpdatesProcedure(true);
            }
            // Downloads and expand both write into the patches folder, so it has to exist before
            // the loop.
            if (!Directory.Exists(Configuration.PatchesFolder))
            {
                Directory.CreateDirectory(Configuration.PatchesFolder);
            }

            if (updatesMissing.Count != 0)
            {
                DisplayProgressInfo(11, 2, 20, "Downloading updates.", string.Empty);
                Console.WriteLine("Downloading updates...");
                // The restart lists are rebuilt from the packages downloaded in this run,
                // replacing whatever an earlier run left in them.
                processesToRestart.Clear();
                servicesToRestart.Clear();
                foreach (UpdatePackage update in updatesMissing)
                {
                    pathToExtracted = string.Empty;
                    //Define the path to update
                    string pathToUpdate = Path.Combine(Configuration.PatchesFolder, update.FileName);
                    // FileName comes from the downloaded information file. A name such as
                    // "..\x.cab", or a rooted path (which Path.Combine returns unchanged),
                    // resolves outside the patches folder and aborts the whole run.
                    if (!IsInsideFolder(Configuration.PatchesFolder, pathToUpdate))
                    {
                        Console.WriteLine("Invalid patch file name: {0}", update.FileName);
                        LANDETROLog.LogError("Invalid patch file name: {0}", update.FileName);
                        Console.WriteLine("Abort update procedure!");
                        LANDETROLog.LogWarning("Abort update procedure!");
                        updateDownloaded = false;
                        break;
                    }
                    // The cab file's own fallback copy, for example "Patches\p1.cab.offline" for
                    // "Patches\p1.cab", is handled in the same rename-before-download way as the
                    // information file.
                    string offlinePathToPatch = pathToUpdate + offline;
                    //if the path exists rename the file to update.cab.offline
                    if (File.Exists(pathToUpdate))
                    {
                        // An older fallback is deleted first, because File.Move throws when its
                        // target exists.
                        LANDETROLog.LogInfo("Rename file {0} to {1}", update.FileName, update.FileName + offline);
                        if (!File.Exists(offlinePathToPatch))
                            File.Move(pathToUpdate, offlinePathToPatch);
                        else
                        {
                            File.Delete(offlinePathToPatch);
                            File.Move(pathToUpdate, offlinePathToPatch);
                        }
                        
                    }                  
                    DisplayProgressInfo(11, 2, 20, "Downloading updates.", "Downloading update: " + update.FileName);
                    Console.WriteLine("Downloading update: {0}", update.FileName);
                    //Download Update
                    DownloadUpdate(update, pathToUpdate);
                    // After DownloadUpdate, a counter below zero means every retry failed and the
                    // bad file has already been deleted. The previous copy, if any, is then
                    // restored without a hash check.
                    if (patchDownloadRetries < 0)
                    {
                        Console.WriteLine("Unable to download update {0}!", update.UpdateURL);
                        LANDETROLog.LogWarning("Unable to download update {0}!", update.UpdateURL);
                        Console.WriteLine("Try offline update!");
                        LANDETROLog.LogInfo("Try offline update!");
                        if (File.Exists(offlinePathToPatch))
                        {
                            Console.WriteLine("Offline update will be performed for patch {0}!", update.FileName);
                            LANDETROLog.LogInfo("Rename file {0} to {1}", update.FileName + offline, update.FileName);
                            File.Move(offlinePathToPatch, pathToUpdate);
                        }
                        // Without either copy, the package cannot be installed. The whole loop
                        // stops, and later packages are not attempted either.
                        if (!File.Exists(pathToUpdate))
                        {
                            DisplayProgressInfo(11, 2, 20, "Update failed!", "Patch " + update.FileName + " is missing!");
                            Console.WriteLine("File {0} not found!", pathToUpdate);
                            Console.WriteLine("Offline update cannot be performed!");
                            LANDETROLog.LogWarning("File {0} not found!", pathToUpdate);
                            Console.WriteLine("Abort update procedure!");
                            LANDETROLog.LogWarning("Abort update procedure!");
                            updateDownloaded = false;
                            break;
                        }
                        
                    }
                    else if (File.Exists(offlinePathToPatch))
                    {
                        LANDETROLog.LogInfo("Download of patch {0} was successful", update.UpdateURL);
                        LANDETROLog.LogInfo("No need for file {0}!", update.FileName + offline);
                        LANDETROLog.LogInfo("Delete file {0}!", update.FileName + offline);
                        File.Delete(pathToUpdate + offline);
                    }
                    // ExtractFile returns destination\name-without-extension once expand has run,
                    // even if that folder was not created. It returns an empty path only when the
                    // cab is absent or expand fails to start.
                    pathToExtracted = ExtractFile(pathToUpdate, Configuration.PatchesFolder);
                    if (string.IsNullOrEmpty(pathToExtracted.Trim()))
                    {
                        Console.WriteLine("Failed to extract patch: {0}", pathToUpdate);
                        LANDETROLog.LogError("Failed to extract patch: {0}", pathToUpdate);
                        Console.WriteLine("Abort update procedure!");
                        LANDETROLog.LogWarning("Abort update procedure!");
                        updateDownloaded = false;
                        break;
                    }

                    //we need to track the patches installed and also store their paths and what are their dependencies if any
                    downloadedPatches.Add(pathToExtracted, update);

                    //track how many updater updates are available
                    if (update.ReplaceUpdater)
                    {
                        // Counts packages that replace the updater. The value is only written to
                        // the log.
                        updatersCount++;
                    }

                    //if the patch has dependencies, also store those patches
                    if (update.UpdateDependencies != null)
                    {
                        // A package is recorded here if it has DLib dependencies or a minimum DLib
                        // build. ApplyUpdates will then query the DLib server before applying it.
                        if (update.UpdateDependencies.DLibDependencies != null && update.UpdateDependencies.DLibDependencies.Count > 0 && !updatesWithDependencies.Contains(update.PatchID))
                        {                            
                            updatesWithDependencies.Add(update.PatchID);
                        }
                        if (!string.IsNullOrEmpty(update.UpdateDependencies.MinRequiredDLibBuild) && !updatesWithDependencies.Contains(update.PatchID))
                        {
                            updatesWithDependencies.Add(update.PatchID);                                
                        }
                    }

                    //Extract the processes and services that need to be restarted from the downloaded update
                    if (File.Exists(pathToUpdate))
                    {
                        // The restart names come from the package metadata. They are taken only
                        // while the cab is still on disk, which is also when the shared retry
                        // counter is reset for the next package.
                        GetRestartEntities(processesToRestart, update.RestartProcesses);
                        GetRestartEntities(servicesToRestart, update.RestartServices);
                        // Without this reset, a package that used two retries would leave later
                        // packages with only one.
                        patchDownloadRetries = 3;
                    }
                }
                // Installation happens only if every package was downloaded and extracted. A
                // single abort leaves all of them uninstalled.
                if (updateDownloaded == true)
                {
                    LANDETROLog.LogInfo("There are {0} updater updates", updatersCount.ToString());
                    InstallUpdates();
                }
            }
            else
            {                
                DisplayProgressInfo(11, 11, 100, "Update finished.", string.Empty);
                Console.WriteLine("Update finished!");
            }
        }

        /// <summary>
        /// Appends each name from restarts that entities does not already hold. The order of first
        /// appearance is kept, and the comparison is case-sensitive, so "Foo" and "foo" both stay.
        /// </summary>
        private void GetRestartEntities(List<string> entities, List<string> restarts)
        {
            // restarts must not be null, because foreach over a null list throws.
            foreach(string name in restarts)
            {
                if(!entities.Contains(name))
                {
                    entities.Add(name);
                }
            }
        }

        /// <summary>
        /// Download the Update
        /// </summary>
        /// <param name="update"></param>
        /// <param name="pathToUpdate"></param>
        public void DownloadUpdate(UpdatePackage update, string pathToUpdate)
        {
            // Retries work by recursion, and every nested call consumes one step of the shared
            // patchDownloadRetries. Starting at 3 with every download bad, the calls decrement to
            // 2, 1 and 0, the fourth call finds the counter exhausted at -1 and deletes the file,
            // and each outer call then sees -1 and finds nothing to delete.
            DownloadFile(update.UpdateURL, pathToUpdate);
            if (File.Exists(pathToUpdate))
            {
                //check file SHA256Hash and file size
                string sha256 = getFilesSHA256Hash(pathToUpdate);
                // The size in bytes is compared with UpdateSize. Both the size and the hash must
                // match for the download to be accepted.
                FileInfo fileInfo = new FileInfo(pathToUpdate);
                long size = fileInfo.Length;
                // A package without a hash gets an empty expected value, so the ToLowerInvariant
                // calls below do not throw.
                if (update.SHA256 == null)
                    update.SHA256 = string.Empty;
                // getFilesSHA256Hash produces upper-case hex, so both sides are lowercased before
                // the comparison.
                if (sha256.ToLowerInvariant() != update.SHA256.ToLowerInvariant() || size != update.UpdateSize)
                {
                    // The loop and break act as a single guarded retry: if a retry is left, take
                    // one and download again. The recursive call repeats the full check.
                    while (patchDownloadRetries-- > 0)
                    {
                        LANDETROLog.LogWarning("File SHA256 or file sizez don't match {0}, {1}, {2},{3}", sha256, update.SHA256.ToUpperInvariant(), size, update.UpdateSize);
                        Console.Write("File SHA256 hash or file sizez don't match {0}, {1}, {2},{3}", sha256, update.SHA256.ToUpperInvariant(), size, update.UpdateSize);
                        LANDETROLog.LogInfo("Restart downloading the update from {0} to {1}", update, pathToUpdate);
                        Console.Write("Restart downloading the update from {0} to {1}", update, pathToUpdate);
                        LANDETROLog.LogInfo("Download retry = {0}", patchDownloadRetries);
                        DownloadUpdate(update, pathToUpdate);
                        break;
                    }
                    // This check runs after the recursive chain returns. Only an exhausted counter
                    // causes the bad file to be deleted, so the caller finds no cab and falls back
                    // to the .offline copy.
                    if (patchDownloadRetries < 0)
                    {
                        LANDETROLog.LogWarning("File SHA256 or file sizez don't match and download retries are {0}", patchDownloadRetries.ToString());
                        if (File.Exists(pathToUpdate))
                        {
                            LANDETROLog.LogInfo("Patch {0} will be deleted!", pathToUpdate);
                            File.Delete(pathToUpdate);
                        }
                    }
                }
            }
            else
            {
                // The file is absent here, so on exhaustion there is nothing to delete. The
                // counter simply ends at -1.
                LANDETROLog.LogError("Update {0} was not found! Probably because the download has failed.", pathToUpdate);

                while (patchDownloadRetries-- > 0)
                {
                    LANDETROLog.LogInfo("Download retry = {0}", patchDownloadRetries);
                    DownloadUpdate(update, pathToUpdate);
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the DLib dependencies of the package that are absent from installedPatches and
        /// for which CompareBuildNumbers(dependency, buildNumber) is zero or above. A dependency
        /// that is absent but compares below the server build is not reported.
        /// </summary>
        public List<string> GetDependencies(KeyValuePair<string, UpdatePackage> patch, List<string> installedPatches, string buildNumber)
        {
            List<string> missingPatches = new List<string>();
            try
            {
                // ApplyUpdates calls this only after checking that DLibDependencies is non-null
                // and not empty. Any exception is logged, and the dependencies collected so far
                // are returned.
                foreach (string dependency in patch.Value.UpdateDependencies.DLibDependencies)
                {
                    if (!installedPatches.Contains(dependency) &&  commonOp.CompareBuildNumbers(dependency, buildNumber) >= 0)
                    {                        
                        missingPatches.Add(dependency);
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Could not obtain list of dependecies: {0}", ex.ToString());
            }
            return missingPatches;
        }

        /// <summary>
        /// Returns true only when the DLib server reports the same execution directory as this
        /// assembly and its host also refers to this machine. StartDLibUpdater then declines to
        /// start the server update.
        /// </summary>
        private bool SameExecutionPath()
        {
            // The paths are compared as plain, case-sensitive strings.
            if (DLibClient.GetServer().GetExecutionPath() ==  Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
            {
                //#2.4.4.13 - ESF-9122 - Added proper checks between dlib host and system hosts and ips
                IPAddress dlibAddress = null;
                // An IP host is matched against this machine's DNS addresses or 127.0.0.1. A name
                // host is matched against the local host name or "localhost", ignoring case.
                if (commonOp.IsIp(DLibClient.ServerHost, out dlibAddress))
                {
                    //check ip
                    IPAddress[] hostIPs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                    if (dlibAddress != null && (hostIPs.Contains(dlibAddress) || dlibAddress.ToString() == "127.0.0.1"))
                    {
                        LANDETROLog.LogWarning("ESM and DLib are installed on the same path, the updater procedure will stop!");
                        Console.WriteLine("ESM and DLib are installed on the same path, the updater procedure will stop!");
                        return true;
                    }
                }
                else
                {
                    if (Dns.GetHostName().ToLowerInvariant() == DLibClient.ServerHost.ToLowerInvariant()
                        || DLibClient.ServerHost.ToLowerInvariant() == "localhost")
                    {
                        LANDETROLog.LogWarning("ESM and DLib are installed on the same path, the updater procedure will stop!");
                        Console.WriteLine("ESM and DLib are installed on the same path, the updater procedure will stop!");
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The server update is asked to start, its completion is polled for, and then
        /// GetDLibAutoUpdateData runs again. That last step both decides the result and refreshes
        /// DLibBuildNumber and foreignInstalledUpdates, which ApplyUpdates compares again
        /// afterwards.
        /// </summary>
        private bool StartDLibUpdater(UpdatePackage patch)
        {
            if (SameExecutionPath()) { return false; }

            string dlibErrorMessage = string.Empty;
            string dlibMessage = string.Empty;
            DateTime databaseUpdateTime = DateTime.MinValue;
            Console.WriteLine(customerDBInstructionMessage, DLibClient.ServerHost);
            Console.WriteLine(upgradeWaitMessage);
            LANDETROLog.LogInfo(customerDBInstructionMessage, DLibClient.ServerHost);
            LANDETROLog.LogInfo(upgradeWaitMessage);
            // This start time is in UTC, which matches how SaveState stamps LastUpdate, so it can
            // be compared with the LastUpdate value that the server returns.
            DateTime startTime = DateTime.UtcNow;
            DisplayProgressInfo(11, 6, 60, "Apply updates.", "Database server is being updated...");
            // If StartUpdater returns false, the method does not return early. It still falls
            // through to the status query below.
            if (DLibClient.GetServer().StartUpdater())
            {
                DateTime retryTime = DateTime.UtcNow.Add(dlibWaitInterval);
                // The loop runs until the ten-minute window has passed, or until the server's
                // state shows a finished update.
                while (retryTime >= DateTime.UtcNow)
                {
                    //5 seconds 
                    System.Threading.Thread.Sleep(dlibWaitTime);
                    TimeSpan retryInterval = retryTime - DateTime.UtcNow;
                    // Progress counts whole minutes elapsed. Five seconds in, 9:55 remain, so
                    // Minutes is 9, the elapsed value is 1 and progress shows 61. It reaches 70
                    // near the end of the window.
                    int elapsedMinutes = dlibWaitIntervalInMinutes - retryInterval.Minutes;
                    if (elapsedMinutes > 0)
                    {
                        DisplayProgressInfo(11, 6, 60 + elapsedMinutes, "Apply updates.", "Database server is being updated...");
                    }

                    try
                    {
                        // The server may be unreachable while it updates. A failed ping just waits
                        // for the next pass instead of ending the wait.
                        DLibClient.GetServer().Ping();
                    }
                    catch (Exception ex)
                    {
                        LANDETROLog.LogError("Ping database server failed: " + ex);
                        continue;
                    }
                    UpdaterState dState = DLibClient.GetServer().GetDatabaseUpdaterState();
                    databaseUpdateTime = dState.LastUpdate;
                    // The update counts as finished when the server's LastUpdate is later than the
                    // start time and its Updater flag is false, which means it is not itself in a
                    // pending handoff.
                    if (databaseUpdateTime > startTime && !dState.Updater)
                    {
                        break;
                    }
                }
            }
            else
            {
                // Only a message is written here; the outcome is still decided by the query below.
                Console.WriteLine(failedToUpdateDBServer);
                LANDETROLog.LogInfo(failedToUpdateDBServer);
            }
            // On failure, the package is saved to the missing-updates file and the administrator
            // is mailed before the method returns false.
            if (!GetDLibAutoUpdateData(out dlibMessage, out dlibErrorMessage))
            {
                SaveAndNotify(patch, dlibMessage, dlibErrorMessage);
                return false;
            }
            Console.WriteLine(successfullyUpdatedDB, DLibClient.ServerHost);
            LANDETROLog.LogInfo(successfullyUpdatedDB, DLibClient.ServerHost);
            return true;
        }

        /// <summary>
        /// Runs three stages in order: ping, build number, installed updates. The first failing
        /// stage returns false with message holding the short text saved on the package, and
        /// errorMessage holding the longer text for the email. errorMessage always begins with
        /// cannotInstallDBDependency.
        /// </summary>
        private bool GetDLibAutoUpdateData(out string message, out string errorMessage)
        {
            errorMessage = cannotInstallDBDependency;
            message = string.Empty;            
            try
            {
                //if the connection with DLib cannot be estabilished we can not check the missing updates
                Console.WriteLine(pingingDBServer, DLibClient.ServerHost);
                LANDETROLog.LogInfo(pingingDBServer, DLibClient.ServerHost);
                // If the server cannot be reached, the later calls would fail too, so this stage
                // returns first with the offline message.
                DLibClient.GetServer().Ping();
                Console.WriteLine(pingSuccessful);
                LANDETROLog.LogInfo(pingSuccessful);
            }
            catch (Exception ex)
            {
                errorMessage += System.String.Format("\n Unable to ping the configured database server {0}. Check if database server is running.", DLibClient.ServerHost);
                message = cannotInstallDBServerOffline;
                LANDETROLog.LogError(errorMessage);
                LANDETROLog.LogException(ex);
                Console.WriteLine(errorMessage);
                Console.WriteLine(ex);
                return false;
            }
            //check if the DLib is up to date
            try
            {
                //if we can not get the dlib buildnumber the install procedure should throw an exception
                Console.WriteLine(gettingDBBuildNumber, DLibClient.ServerHost);
                LANDETROLog.LogInfo(gettingDBBuildNumber, DLibClient.ServerHost);
                // DLibBuildNumber is overwritten only when this call succeeds. A failure keeps the
                // earlier value, but the method still returns false.
                DLibBuildNumber = DLibClient.GetServer().GetDatabaseBuildNumber();
                Console.WriteLine(dbBuildNumberMessage, DLibBuildNumber);
                LANDETROLog.LogInfo(dbBuildNumberMessage, DLibBuildNumber);

            }
            catch(MissingMethodException ex)
            {
                // The two specific catches come before the general one. The messages treat a
                // missing remote method as a sign of an older, incompatible server.
                errorMessage = errorMessage + string.Format(dbMissingMethodException, ex.Message);
                message = updateInstallFailedDB;
                Console.Write(errorMessage);
                LANDETROLog.LogError(errorMessage);
                return false;
            }
            catch (RemotingException ex)
            {
                // A remoting failure gets the same treatment, with a wording that only assumes an
                // older server.
                errorMessage = errorMessage + string.Format(dbAssumptionException, ex.Message);
                message = updateInstallFailedDB;
                Console.Write(errorMessage);
                LANDETROLog.LogError(errorMessage);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = errorMessage + System.String.Format("\nUnable to get database server {0} build number.", DLibClient.ServerHost);
                message = updateInstallFailedDB;
                LANDETROLog.LogError(errorMessage);
                LANDETROLog.LogException(ex);
                Console.WriteLine(errorMessage);
                Console.WriteLine(ex);
                return false;
            }
            //get the list of installed updates on DLib
            //the the patch also has a dependency then we must check
            //if the DLib is missing an update thate ESM or the Updater needs
            Console.WriteLine(checkingDBInstalledUpdates);
            try
            {
                // This replaces the whole list. GetDependencies then reads the new list for every
                // later check.
                foreignInstalledUpdates = DLibClient.GetServer().GetInstalledUpdates();
            }
            catch (MissingMethodException ex)
            {
                errorMessage = errorMessage + string.Format(installedUpdatesMissingMethodException, ex.Message);
                message = updateInstallFailedDB;
                Console.Write(errorMessage);
                LANDETROLog.LogError(errorMessage);
                return false;
            }
            catch (RemotingException ex)
            {
                errorMessage = errorMessage + string.Format(installedUpdatesDBAssumptionException, ex.Message);
                message = updateInstallFailedDB;
                Console.Write(errorMessage);
                LANDETROLog.LogError(errorMessage);
                return false;
            }
            catch (Exception ex)
            {
                errorMessage = errorMessage + "\nCould not obtain list of installed patches on DLib.Error is: " + ex.ToString();
                message = updateInstallFailedDB;
                LANDETROLog.LogError(errorMessage);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Install the updates
        /// </summary>
        public void InstallUpdates()
        {
            // stop starts as true so that, when an updater handoff is pending, StopProcedure is
            // skipped and the packages are applied straight away.
            bool stop = true;
            LANDETROLog.LogInfo("Install updates");
            if (!updateState.Updater)
            {
                foreach (string proc in processesToRestart)
                {
                    LANDETROLog.LogInfo("Restart process: {0}", proc);
                }
                foreach (string serv in servicesToRestart)
                {
                    LANDETROLog.LogInfo("Restart service: {0}", serv);
                }
                // The restart names are logged before StopProcedure, because that call passes both
                // lists by ref to helpers.
                stop = StopProcedure();
            }
            else
            {
                LANDETROLog.LogInfo("Updater update is set to {0}", updateState.Updater);
            }
            // If StopProcedure failed, nothing is applied and nothing is restarted. Anything
            // stopped before the failure stays stopped.
            if (stop)
            {
                LANDETROLog.LogInfo("Start ApplyUpdates procedure");
                // Stores ApplyUpdates' own result in the field.
                allUpdatesInstalled = ApplyUpdates();

                LANDETROLog.LogInfo("All updates installed: {0}", allUpdatesInstalled);
                //all updates need to be installed so we can send mail or not
                if (allUpdatesInstalled)
                {
                    Console.WriteLine(savingChangesNotifyAdmin);
                    LANDETROLog.LogInfo(savingChangesNotifyAdmin);
                    DisplayProgressInfo(11, 7, 70, "Save changes and notify administrator.", string.Empty);
                    // The configuration and state are saved and the report is mailed before
                    // processes and services are started again.
                    SaveChangesAndNotify();

                    LANDETROLog.LogInfo("Launch the start procedure!");
                    StartProcedure();
                    DisplayProgressInfo(11, 11, 100, "Successfully installed all updates.", string.Empty);
                    Console.WriteLine("Successfully installed all updates!");
                }
                else
                {
                    LANDETROLog.LogWarning("Installation of all updates failed.");
                    LANDETROLog.LogInfo("Updater update: {0}", updateState.Updater);
                    // After an updater handoff, ApplyUpdates has already saved Updater as true, so
                    // this branch skips the restart. The next run reads the restart lists back
                    // from the state file.
                    if (!updateState.Updater)
                    {
                        LANDETROLog.LogInfo("Launch the start procedure!");
                        StartProcedure();
                        Console.WriteLine("Update installation failed!");
                    }
                }
            }
            else
            {
                // The error is only logged here. No state is saved and no mail is sent.
                LANDETROLog.LogError("Not all services have stopped. Update installation will terminate!");
                allUpdatesInstalled = false;
            }
        }

        /// <summary>
        ///  Kill all running processes & exit all running services
        /// </summary>
        public bool StopProcedure()
        {
            //kill all running processes which will preventt updating files
            commonOp.GetRunngingProcesses(ref processesToRestart);
            // The helper receives the list by ref and may replace it, which is why null is checked
            // here.
            if (processesToRestart != null && processesToRestart.Count > 0)
            {
                // Names are reduced to lowercase file names without extension, so "C:\a\Foo.exe"
                // and "foo" become one entry in the sorted set.
                SortedSet<string> names = new SortedSet<string>();
                foreach (string process in processesToRestart)
                {
                    names.Add(Path.GetFileNameWithoutExtension(process).ToLowerInvariant());
                }
                // If any process cannot be killed, the method returns false before any service is
                // touched.
                if (!commonOp.KillProcesses(names))
                {
                    return false;
                } 
                 
            }
            
            //exit all running services which will preventt updating files
            commonOp.GetRunngingServices(ref servicesToRestart);
            // Like the process list, the service list is passed by ref to a helper before this
            // null check.
            if (servicesToRestart != null && servicesToRestart.Count > 0)
            {
                foreach (string service in servicesToRestart)
                {
                    // A normal stop is tried first, with a kill as fallback. The first service
                    // that survives both ends the procedure; services stopped before it stay
                    // stopped.
                    if (!commonOp.StopService(service))
                    {
                        if (!commonOp.KillService(service))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        public void StartProcedure()
        {
            //start all services which we have exited
            if (servicesToRestart != null && servicesToRestart.Count > 0)
            {
                LANDETROLog.LogInfo("Starting {0} services...", servicesToRestart.Count);
                // Starting from the end of the list starts services in the reverse of the order in
                // which StopProcedure stopped them.
                for (int i = servicesToRestart.Count - 1; i > -1; i--)
                {
                    commonOp.StartService(servicesToRestart[i]);
                }
            }
            else
            {
                LANDETROLog.LogInfo("No services to start.");
            }

            //start all processes which we have exited 
            if (processesToRestart != null && processesToRestart.Count > 0)
            {
                LANDETROLog.LogInfo("Starting {0} processes...", processesToRestart.Count);
                // Processes are started in list order. The StartProcess helper is given the stored
                // name or path.
                foreach (string app in processesToRestart)
                {
                    commonOp.StartProcess(app);
                }
            }
            else
            {
                LANDETROLog.LogInfo("No processes to start.");
            }
        }

        /// <summary>
        /// Apply the updates - executing the Updater
        /// </summary>
        /// <returns></returns>
        public bool ApplyUpdates()
        {
            //default value is true
            bool allUpdatesInstalled = true;
            //the updatePackage currently installed
            string patch = string.Empty;

            //the backup path
            string backupFolderPath;

            //the backup date format
            string backupDateFormat = @"yyyyMd";

            // The local allUpdatesInstalled hides the field of the same name; InstallUpdates
            // copies this method's return value into the field.
            DisplayProgressInfo(11, 6, 60, "Apply updates.", string.Empty);
            // An exception from any package, including one rethrown by CopyFiles, ends the loop
            // and makes the method return false. Packages applied before it stay applied.
            try
            {
                // Packages are applied in the order in which they were added to downloadedPatches,
                // so processing stops at the first dependency failure or updater package.
                foreach (KeyValuePair<string, UpdatePackage> packagePath in downloadedPatches)
                {
                    //if the update has any dependencies then we need to extract them from foreignInstalledUpdates
                    //foreignInstalledUpdates is an array which contains the patches installed on DLib            
                    if (updatesWithDependencies.Contains(packagePath.Value.PatchID))
                    {
                        // The server is queried again for every such package, so DLibBuildNumber
                        // and foreignInstalledUpdates are always current for the package being
                        // checked.
                        LANDETROLog.LogInfo("Check the DLib status.");
                        string dlibErrorMessage = string.Empty;
                        string dlibMessage = string.Empty;
                        // If the server cannot be queried, the package is saved as missing, the
                        // administrator is mailed, and the method stops. Packages not yet reached
                        // are not attempted.
                        if (!GetDLibAutoUpdateData(out dlibMessage, out dlibErrorMessage))
                        {
                            SaveAndNotify(packagePath.Value, dlibMessage, dlibErrorMessage);
                            return false;
                        }
                        //Minimum Dlib Build number is bigger than the run Dlib Build number
                        if (packagePath.Value.UpdateDependencies != null)
                        {
                            // Packages without a minimum build skip straight to the dependency
                            // list check.
                            if (!string.IsNullOrEmpty(packagePath.Value.UpdateDependencies.MinRequiredDLibBuild))
                            {
                                Console.WriteLine("Check the database build number!");
                                Console.WriteLine("Update: {0} requires minimum dlib build number: {1}",
                                    packagePath.Value.PatchID, packagePath.Value.UpdateDependencies.MinRequiredDLibBuild);
                                LANDETROLog.LogInfo("Update: {0} requires minimum dlib build number: {1}",
                                    packagePath.Value.PatchID, packagePath.Value.UpdateDependencies.MinRequiredDLibBuild);
                                // Going by the comment above, a positive result means the minimum
                                // build required is newer than the server's build.
                                if (commonOp.CompareBuildNumbers(packagePath.Value.UpdateDependencies.MinRequiredDLibBuild, DLibBuildNumber) > 0)
                                {
                                    DisplayProgressInfo(11, 6, 60, "Apply updates.", "");
                                    // StartDLibUpdater calls GetDLibAutoUpdateData at the end,
                                    // which reloads DLibBuildNumber. The comparison below
                                    // therefore sees the build the server has after its update.
                                    if (!StartDLibUpdater(packagePath.Value))
                                    {
                                        return false;
                                    }

                                    Console.WriteLine("Check the database build number again after update!");
                                    LANDETROLog.LogInfo("Check the database build number again after update!");
                                    //The update already took place, but DLib still doesn't have the build number
                                    if (commonOp.CompareBuildNumbers(packagePath.Value.UpdateDependencies.MinRequiredDLibBuild, DLibBuildNumber) > 0)
                                    {
                                        // errorMessage goes into the email, and message is stored
                                        // on the package in the missing-updates file.
                                        dlibErrorMessage = System.String.Format("Cannot install update {0} because the minimum required database server build number is: {1}. Please update the database server to the latest version.",
                                            packagePath.Value.PatchID, packagePath.Value.UpdateDependencies.MinRequiredDLibBuild);
                                        dlibMessage = System.String.Format("The update cannot be installed. The minimum required database server build number is: {0}. Please update the database server to the latest version.",
                                            packagePath.Value.UpdateDependencies.MinRequiredDLibBuild);
                                        LANDETROLog.LogWarning(dlibErrorMessage);
                                        Console.WriteLine(dlibErrorMessage);
                                        SaveAndNotify(packagePath.Value, dlibMessage, dlibErrorMessage);
                                        return false;
                                    }
                                }
                            }
                            // This check runs even when the minimum build check passed, because a
                            // server at the right build can still lack individual patches.
                            if (packagePath.Value.UpdateDependencies.DLibDependencies != null && packagePath.Value.UpdateDependencies.DLibDependencies.Count > 0)
                            {
                                Console.WriteLine("Check the database for missing updates!");
                                LANDETROLog.LogInfo("Check the database for missing updates!");
                                // Reads foreignInstalledUpdates as filled by the most recent
                                // GetDLibAutoUpdateData call.
                                List<string> missingPatches = GetDependencies(packagePath, foreignInstalledUpdates, DLibBuildNumber);
                                if (missingPatches.Count > 0)
                                {
                                    Console.WriteLine("The database you are currently using is missing {0} updates.", missingPatches.Count);
                                    LANDETROLog.LogInfo("The database you are currently using is missing {0} updates.", missingPatches.Count.ToString());
                                    DisplayProgressInfo(11, 6, 60, "Apply updates.", "");
                                    if (!StartDLibUpdater(packagePath.Value))
                                    {
                                        return false;
                                    }
                                    // The list is computed again with the data refreshed by
                                    // StartDLibUpdater.
                                    missingPatches = GetDependencies(packagePath, foreignInstalledUpdates, DLibBuildNumber);
                                    if (missingPatches.Count > 0) //the update was finished but there are still missing updates
                                    {
                                        string missingPatchesList = string.Join(", ", missingPatches.ToArray());
                                        dlibErrorMessage = System.String.Format("Cannot install update {0} because the database server is missing the following update(s): {1}. Please update the database server.",
                                            packagePath.Value.PatchID, missingPatchesList);
                                        dlibMessage = System.String.Format("The update cannot be installed. The database server is missing the following update(s): {0}. Please update the database server.",
                                            missingPatchesList);
                                        LANDETROLog.LogWarning(dlibErrorMessage);
                                        Console.WriteLine(dlibErrorMessage);
                                        SaveAndNotify(packagePath.Value, dlibMessage, dlibErrorMessage);
                                        return false;
                                    }
                                }
                            }
                        }
                    }

                    //the name of the update being installed
                    patch = Path.GetFileNameWithoutExtension(packagePath.Key);

                    // Normal packages have their files moved into the home folder. An updater
                    // package is handed to the installer instead, and this loop ends.
                    if (!packagePath.Value.ReplaceUpdater)
                    {
                        string pathToFiles = Path.Combine(Configuration.PatchesFolder, packagePath.Key);
                        DisplayProgressInfo(11, 6, 60, "Apply updates.", "Apply update: " + patch);
                        LANDETROLog.LogInfo("{0} is a normal update", pathToFiles);
                        // The local clock is used for the backup folder name, while history and
                        // state use UTC.
                        DateTime backupTime = DateTime.Now;
                        // M and d are not zero-padded, so month 1 day 12 and month 11 day 2 both
                        // give the year followed by "112". The patch name and the process id that
                        // follow keep folders apart per package and per run.
                        backupFolderPath = Configuration.BackupFolder + "\\" + backupTime.ToString(backupDateFormat) + patch + "_" + Process.GetCurrentProcess().Id.ToString();

                        Console.WriteLine("Apply update: {0}", patch);
                        LANDETROLog.LogInfo("Apply patch: {0}", pathToFiles);

                        // Files are moved, not copied, so the extracted folder is emptied. Any
                        // file that gets replaced is moved into the backup folder first.
                        CopyFiles(pathToFiles, Configuration.HomeFolder, backupFolderPath);

                        // The batch file runs only if one is present at UpdateInstallerBatPath
                        // after the files are moved. It is deleted afterwards so that a later
                        // package does not run it again.
                        if (File.Exists(Configuration.UpdateInstallerBatPath))
                        {
                            LANDETROLog.LogInfo("Execute {0} for patch {1}", Configuration.UpdateInstallerBatPath, pathToFiles);
                            ExecuteBat(Configuration.UpdateInstallerBatPath);
                            LANDETROLog.LogInfo("Delete file {0} for patch {1}", Configuration.UpdateInstallerBatPath, pathToFiles);
                            try
                            {
                                File.Delete(Configuration.UpdateInstallerBatPath);
                            }
                            catch (Exception ex)
                            {
                                LANDETROLog.LogError("Failed to delete file: {0}, {1}", Configuration.UpdateInstallerBatPath, ex.Message);
                            }
                        }

                        //update the installed patches in updateInfo to have installedate
                        UpdatePatchHistory(patch + cabExtension);
                        // The history entry is added first; the now-emptied extracted folder is
                        // deleted afterwards.
                        DeleteDirectory(pathToFiles);
                    }
                    else
                    {
                        //Replace the UpdaterInstaller exe file
                        //If we found the updater just copy the update installer to the main folder and execute it 
                        //and let it make the installation. After that let the update installer start the UpdaterProcess
                        //in this way we can assure that the files won't be locked and we can update them
                        LANDETROLog.LogInfo("{0} is a updater update", packagePath.Key);
                        // The installer executable is expected inside the package's extracted
                        // folder.
                        string pathToUpdaterUpdateExe = packagePath.Key + @"\" + Configuration.UpdateInstallerExe;
                        
                        if (File.Exists(pathToUpdaterUpdateExe))
                        {
                            // The old copy is removed so File.Move can succeed. A failed delete or
                            // move is only logged, and the existing executable is then launched.
                            if (File.Exists(Configuration.UpdateInstallerExePath))
                            {
                                LANDETROLog.LogInfo("File {0} exists and it must be deleted", Configuration.UpdateInstallerExePath);
                                try
                                {
                                    File.Delete(Configuration.UpdateInstallerExePath);
                                }
                                catch (Exception ex)
                                {
                                    LANDETROLog.LogError("Failed to delete file: {0}, {1}", Configuration.UpdateInstallerExePath, ex.Message);
                                }
                            }
                            LANDETROLog.LogInfo("Move file from {0} to {1}", pathToUpdaterUpdateExe, Configuration.UpdateInstallerExePath);
                            try
                            {
                                File.Move(pathToUpdaterUpdateExe, Configuration.UpdateInstallerExePath);
                            }
                            catch (Exception ex)
                            {
                                LANDETROLog.LogError("Failed to move file: {0}, {1}", pathToUpdaterUpdateExe, ex.Message);
                            }
                            // Saving Updater as true, together with this package's cab name, makes
                            // the next Update call take the resume branch. There it finds this
                            // package's URL, records the package as installed, and restores the
                            // restart lists.
                            SaveState(DateTime.UtcNow, true, packagePath.Key, patch + cabExtension, false);
                            // The installer starts without being waited for, and it receives this
                            // process's id and name.
                            StartUpdateInstaller(Configuration.UpdateInstallerExePath);

                            // Returning false makes InstallUpdates skip the notification and leave
                            // restarts to the resumed run. The remaining packages are left for
                            // that run.
                            allUpdatesInstalled = false;
                            break;
                        }
                        else
                        {
                            // Without the executable, processing also stops. No handoff state is
                            // saved, so the next run takes the normal path.
                            LANDETROLog.LogError("Missing file: {0}", pathToUpdaterUpdateExe);
                            allUpdatesInstalled = false;
                            break;
                        }
                    }                
                }
            }
            catch (Exception ex)
            {
                // The error is logged with the message only; the return value tells InstallUpdates
                // that the run failed.
                allUpdatesInstalled = false;
                LANDETROLog.LogError("Apply Updates failed {0}", ex.Message);
            }

            return allUpdatesInstalled;
        }

        /// <summary>
        /// Move the files into the destination folder, backing up the files that are replaced
        /// </summary>
        public void CopyFiles(string sourceFolder, string destinationFolder, string backupFolder)
        {
            // Recurses into each subfolder, moving files into the matching destination folder and
            // backup folder at the same depth. The source tree is left holding empty folders.
            try
            {
                if (!Directory.Exists(destinationFolder))
                {
                    LANDETROLog.LogInfo("Create directory {0}", destinationFolder);
                    Directory.CreateDirectory(destinationFolder);
                }
                if (!Directory.Exists(backupFolder))
                {
                    LANDETROLog.LogInfo("Create backup directory {0}", backupFolder);
                    Directory.CreateDirectory(backupFolder);
                }
                string[] fileSubs = Directory.GetFiles(sourceFolder);
                foreach (string file in fileSubs)
                {
                    string fileName = Path.GetFileName(file);
                    string destinationFile = Path.Combine(destinationFolder, fileName);
                    string backupFile = Path.Combine(backupFolder, fileName);
                    if (File.Exists(destinationFile))
                    {
                        LANDETROLog.LogInfo("Backup file from {0} to {1}", destinationFile, backupFile);
                        // If the backup folder already has a file with that name, File.Move
                        // throws. The catch below rethrows the error, so the package fails.
                        File.Move(destinationFile, backupFile);
                    }
                    LANDETROLog.LogInfo("Move file from {0} to {1}", file, destinationFile);
                    File.Move(file, destinationFile);
                }
                string[] directories = Directory.GetDirectories(sourceFolder);
                foreach (string directory in directories)
                {
                    string directoryPath = Path.GetFileName(directory);
                    string destinationDirectory = Path.Combine(destinationFolder, directoryPath);
                    string backupDirectory = Path.Combine(backupFolder, directoryPath);
                    CopyFiles(directory, destinationDirectory, backupDirectory);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Copy files failed {0}", ex.Message);
                // The exception is logged at every level of the recursion and then rethrown to
                // ApplyUpdates, which marks the run failed.
                throw;
            }
        }

        /// <summary>
        /// Called only when every package was applied. It marks the configuration as updated,
        /// clears the pending state, removes the missing-updates file, and mails the report if
        /// alerts are on.
        /// </summary>
        public void SaveChangesAndNotify()
        {
            string messageBody = string.Empty;
            try
            {
                //Set the boolean value to true
                LANDETROLog.LogInfo("Set the UpdateInstalled to true and save the changes in {0}", Configuration.UpdateConfigFilePath);
                updateConfiguration.UpdatesInstalled = true;
                commonOp.SaveAutoUpdateConfiguration(Configuration.UpdateConfigFilePath, updateConfiguration);
                // Saving with Updater false ends any pending handoff, so the next run takes the
                // normal path.
                SaveState(DateTime.UtcNow, false, string.Empty, string.Empty, false);
                //delete the missing updates
                if (File.Exists(Configuration.UpdatesMissingFilePath))
                {
                    try
                    {
                        // Because this file is deleted before CreateHtmlEmail runs, the missing
                        // table in the success report has a header but no rows, and only the
                        // installed table lists packages.
                        File.Delete(Configuration.UpdatesMissingFilePath);
                    }
                    catch (Exception ex)
                    {
                        LANDETROLog.LogError("Failed to delete file: {0} {1}", Configuration.UpdatesMissingFilePath, ex.Message);
                    }
                }

                //Send mail
                if (updateConfiguration.SendAlertsToAdministrator)
                {
                    // Cleared before each report. The email itself is built with an HtmlTextWriter
                    // rather than from this builder.
                    installedUpdateDescriptions.Length = 0;
                    messageBody = CreateHtmlEmail(true, false, string.Empty);
                    LANDETROLog.LogInfo("New updates were installed, send email to notify");
                    SendMail(ASSUpdateStatusMessageSubject, messageBody, true);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Save changes after succesfull update installation failed! {0}", ex.Message);
            }
        }

        #region Email
        /// <summary>
        /// Writes the opening tags, title and intro. It returns the same writer, so calls can be
        /// chained.
        /// </summary>
        public HtmlTextWriter HtmlEmailHeader(HtmlTextWriter htmlWriter)
        {
            htmlWriter.WriteLine(StartHtmlTag);
            htmlWriter.WriteLine(StartHtmlBodyTag);
            htmlWriter.WriteLine(TitleHtmlEmail);
            htmlWriter.WriteLine(ReportHtmlEmail);
            htmlWriter.WriteLine(UnderlineMessage);
            htmlWriter.WriteLine(MessageBodyHtmlEmail);
            htmlWriter.WriteLine(BreakMessageBody);
            return htmlWriter;
        }

        /// <summary>
        /// Writes the closing lines and tags; it has to be the last writer call in CreateHtmlEmail.
        /// </summary>
        public HtmlTextWriter HtmlEmailSignature(HtmlTextWriter htmlWriter)
        {
            htmlWriter.WriteLine(BreakMessageBody);
            htmlWriter.WriteLine(BreakMessageBody);
            htmlWriter.WriteLine(ThanksStatement);
            htmlWriter.WriteLine(EndHtmlBodyTag);
            htmlWriter.WriteLine(EndHtmlTag);
            return htmlWriter;
        }
        /// <summary>
        /// The header rows are always written. Data rows come from the in-memory updatesMissing,
        /// and only when the missing-updates file exists on disk.
        /// </summary>
        public HtmlTextWriter HtmlTableMissingUpdates(HtmlTextWriter htmlWriter)
        {
            string rowValue = string.Empty;
            htmlWriter.WriteLine(TableStartTag);
            htmlWriter.WriteLine(TableStartRowTag);
            htmlWriter.WriteLine(TableMissingUpdateTitle);
            htmlWriter.WriteLine(TableEndRowTag);
            htmlWriter.WriteLine(TableStartRowTag);
            htmlWriter.WriteLine(HeaderMissingUpdates);
            htmlWriter.WriteLine(TableEndRowTag);
            //if file exists
            if (File.Exists(Configuration.UpdatesMissingFilePath))
            {
                foreach (UpdatePackage package in updatesMissing)
                {
                    htmlWriter.WriteLine(TableStartRowTag);
                    // UpdateDate is converted to local time for display.
                    rowValue = string.Format(RowValueMissingUpdates, package.FileName, package.UpdateDate.ToLocalTime(), package.PatchID, package.UpdateDescription);
                    htmlWriter.WriteLine(rowValue);
                    htmlWriter.WriteLine(TableEndRowTag);
                }
            }
            htmlWriter.WriteLine(TableEndTag);
            return htmlWriter;
        }

        /// <summary>
        /// Rows come from the in-memory updateHistory, and only when the history file exists. Each
        /// row shows InstallDate in local time.
        /// </summary>
        public HtmlTextWriter HtmlTableInstalledUpdates(HtmlTextWriter htmlWriter)
        {
            string rowValue = string.Empty;
            htmlWriter.WriteLine(TableStartTag);
            htmlWriter.WriteLine(TableStartRowTag);
            htmlWriter.WriteLine(TableInstalledUpdateTitle);
            htmlWriter.WriteLine(TableEndRowTag);
            htmlWriter.WriteLine(TableStartRowTag);
            htmlWriter.WriteLine(HeaderInstalledUpdates);
            htmlWriter.WriteLine(TableEndRowTag);
            //if file exists
            if (File.Exists(Configuration.UpdateHistoryFilePath))
            {
                foreach (UpdatePackage package in updateHistory)
                {
                    htmlWriter.WriteLine(TableStartRowTag);
                    rowValue = string.Format(RowValueInstalledUpdates, package.FileName, package.InstallDate.ToLocalTime(), package.PatchID, package.UpdateDescription);
                    htmlWriter.WriteLine(rowValue);
                    htmlWriter.WriteLine(TableEndRowTag);
                }
            }
            htmlWriter.WriteLine(TableEndTag);
            return htmlWriter;
        }

        /// <summary>
        /// forMissingUpdates wins when both flags are true. With both false, the email has only the
        /// header and signature.
        /// </summary>
        public string CreateHtmlEmail(bool forMissingUpdates, bool forDependency, string dependencyErrorMessage)
        {
            string htmlEmail = string.Empty;
            StringWriter stringWriter = new StringWriter();
            HtmlTextWriter htmlWriter = new HtmlTextWriter(stringWriter);
            HtmlEmailHeader(htmlWriter);
            if (forMissingUpdates)
            {
                HtmlTableMissingUpdates(htmlWriter);
                htmlWriter.WriteLine(KnowledgeBaseMessage);
                htmlWriter.WriteLine(BreakMessageBody);
                HtmlTableInstalledUpdates(htmlWriter);
            }
            else if (forDependency)
            {
                // Newlines in the error message become <br> so that the lines stay separate in the
                // HTML body.
                if (dependencyErrorMessage.Contains('\n'))
                {
                    htmlWriter.Write(StartBoldMessageBody + dependencyErrorMessage.Replace("\n", "<br>") + EndBoldMessageBody);
                }
                else
                {
                    htmlWriter.Write(StartBoldMessageBody + dependencyErrorMessage + EndBoldMessageBody);
                }
                htmlWriter.WriteLine(BreakMessageBody);
            }
            HtmlEmailSignature(htmlWriter);
            // The text is read from the StringWriter before the HtmlTextWriter is closed.
            htmlEmail = stringWriter.ToString();
            htmlWriter.Close();
            return htmlEmail;
        }
        #endregion
        #region Auxiliar methods
        /// <summary>
        /// Calculate the hash for a file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string getFilesSHA256Hash(string file)
        {
            // Returns 64 upper-case hex characters for a readable file, two per byte because of
            // the X2 format. On any error it returns an empty string, because nothing is appended
            // until hashing has finished.
            StringBuilder sb = new StringBuilder();
            try
            {
                LANDETROLog.LogInfo("Get SHA256Hash for file {0}", file);
                //get the version of the windows 
                //old versions (XP) does not support SHA256CryptoServiceProvider which should be faster
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    // Both branches hash the file in the same way; only the SHA256 implementation
                    // differs.
                    SHA256 sha256Alg = new SHA256CryptoServiceProvider();
                    FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 8192);
                    sha256Alg.ComputeHash(fileStream);
                    fileStream.Close();
                    byte[] Hash = sha256Alg.Hash;
                    foreach (byte item in Hash)
                    {
                        sb.Append(string.Format("{0:X2}", item));
                    }
                }
                else
                {
                    SHA256 sha256Alg = SHA256.Create();
                    FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 8192);
                    sha256Alg.ComputeHash(fileStream);
                    fileStream.Close();
                    byte[] Hash = sha256Alg.Hash;
                    foreach (byte item in Hash)
                    {
                        sb.Append(string.Format("{0:X2}", item));
                    }
                }
                LANDETROLog.LogInfo("SHA256Hash for file {0} is {1}", file, sb.ToString());
            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("Failed to get the SHA256Hash for file: {0}, {1}", file, ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike the SHA-256 helper, this opens the stream before the try. A missing or locked
        /// file therefore throws to the caller instead of producing an empty result.
        /// </summary>
        public string getFilesMD5Hash(string file)
        {
            LANDETROLog.LogInfo("Get MD5 hash for file {0}", file);
            MD5CryptoServiceProvider MD5Alg = new MD5CryptoServiceProvider();
            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 8192);
            StringBuilder sb = new StringBuilder();
            try
            {
                MD5Alg.ComputeHash(fileStream);
                fileStream.Close();
                byte[] Hash = MD5Alg.Hash;

                foreach (byte item in Hash)
                {
                    sb.Append(string.Format("{0:X2}", item));
                }
                LANDETROLog.LogInfo("MD5 hash for file {0} is {1}", file, sb.ToString());
            }
            catch (System.Exception ex)
            {
                LANDETROLog.LogError("Failed to get the MD5Hash for file: {0}, {1}", file, ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Deletes the tree bottom-up. A file that cannot be deleted is logged and skipped; the
        /// non-recursive Directory.Delete then fails on the remaining content, and that failure is
        /// only logged.
        /// </summary>
        public void DeleteDirectory(string target_dir)
        {
            LANDETROLog.LogInfo("Delete directory {0}", target_dir);
            // Both listings are taken outside the try, so a missing folder throws to the caller.
            string[] files = Directory.GetFiles(target_dir);
            string[] dirs = Directory.GetDirectories(target_dir);
            try
            {
                foreach (string file in files)
                {
                    // Clearing the attributes removes read-only flags that would block
                    // File.Delete.
                    File.SetAttributes(file, FileAttributes.Normal);
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        LANDETROLog.LogError("Failed to delete file: {0}, {1}", file, ex.Message);
                    }
                }
                foreach (string dir in dirs)
                {
                    DeleteDirectory(dir);
                }
                Directory.Delete(target_dir, false);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to delete directory: {0}, {1}", target_dir, ex.Message);
            }
        }

        /// <summary>
        /// Adds every updateInfo package whose FileName equals patch exactly, including case. The
        /// history file is saved after each match. A name with no match adds nothing.
        /// </summary>
        public void UpdatePatchHistory(string patch)
        {
            try
            {
                LANDETROLog.LogInfo("Add the following installed patch {0} to update history", patch);
            foreach (UpdatePackage package in updateInfo)
            {
                if (package.FileName == patch)
                {
                    package.InstallDate = DateTime.UtcNow;
                    updateHistory.Add(package);
                    commonOp.SaveAutoUpdatePackageData(Configuration.UpdateHistoryFilePath, updateHistory);
                }
            }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to update the patch history with the patch: {0}, {1}", patch, ex.Message);
            }
        }

        /// <summary>
        /// Execute a .bat file 
        /// </summary>
        /// <param name="pathToBat"></param>
        public void ExecuteBat(string pathToBat)
        {
            // Runs the script through cmd /c with the script's folder as working directory and
            // waits for it to exit. The exit code is not read, and failures are only logged.
            try
            {
                LANDETROLog.LogInfo("File to execute: {0}", pathToBat);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = executerPath;
                startInfo.UseShellExecute = false;
                startInfo.Arguments = cmdArguments + "\"" + pathToBat + "\"";
                startInfo.WorkingDirectory = Path.GetDirectoryName(pathToBat);
                startInfo.CreateNoWindow = true;
                LANDETROLog.LogInfo("Starting {0}",startInfo.FileName);
                Process.Start(startInfo).WaitForExit();
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Exception invoking {0}, {1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Start the UpdateInstaller process
        /// </summary>
        public bool StartUpdateInstaller(string pathToExe)
        {
            // The installer is started without waiting, and it receives "<pid> <name>" of this
            // process as its arguments. Returns false only if the process fails to start.
            bool success = true;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = pathToExe;
                startInfo.UseShellExecute = false;
                Process parentProcess = Process.GetCurrentProcess();
                startInfo.Arguments = parentProcess.Id + " " + parentProcess.ProcessName;
                startInfo.CreateNoWindow = true;
                LANDETROLog.LogInfo("Starting {0} {1}",startInfo.FileName , startInfo.Arguments);
                DisplayProgressInfo(11, 11, 100, "Apply updates.",string.Empty);                
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Exception invoking UpdaterInstaller {0}, {1}", ex.Message, ex.StackTrace);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Appends the blocked package, with its reason in Message, to the saved missing-updates
        /// list and clears the pending state. The email is sent without checking
        /// SendAlertsToAdministrator.
        /// </summary>
        public void SaveAndNotify(UpdatePackage patch, string reason, string dlibErrorMessage)
        {
            // The existing file contents are loaded first, so packages blocked earlier stay
            // listed.
            List<UpdatePackage> missingUpdatesFile = commonOp.LoadMissingUpdates(Configuration.UpdatesMissingFilePath);
            patch.Message = reason;
            missingUpdatesFile.Add(patch);
            SaveState(DateTime.UtcNow, false, string.Empty, string.Empty, false);
            commonOp.SaveAutoUpdatePackageData(Configuration.UpdatesMissingFilePath, missingUpdatesFile);
            //notify the administrator
            string messageBody = CreateHtmlEmail(false, true, dlibErrorMessage);
            LANDETROLog.LogInfo("Send email to notify!");
            SendMail(ASSUpdateStatusDependencyMessageSubject, messageBody, true);

        }

        /// <summary>
        /// Save the state in Updates/State.xml
        /// </summary>
        /// <param name="Time"></param>
        /// <param name="update"></param>
        public void SaveState(DateTime time, bool update, string pathToPatch, string patch, bool installed)
        {
            // Every field is overwritten except UpdateURL, which changes only when a missing
            // package's FileName equals patch. Otherwise it keeps its earlier value.
            updateState.LastUpdate = time;
            updateState.Updater = update;
            updateState.UpdatePath = pathToPatch;
            // The restart lists are stored as they are, so whatever StopProcedure left in them is
            // what the next run restores.
            updateState.RestartProcesses = processesToRestart;
            updateState.RestartServices = servicesToRestart;
            updateState.UpdateInstalled = installed;
            // Retries always receives updaterUpdateRetries; no call changes that value.
            updateState.Retries = updaterUpdateRetries;
            foreach (UpdatePackage pack in updatesMissing)
            {
                if (patch == pack.FileName)
                {
                    updateState.UpdateURL = pack.UpdateURL;
                }
            }
            // Used only for the log line. An empty or null list is shown as [NONE].
            string processes = FormatStringListToCommaSeparated(processesToRestart);
            string services = FormatStringListToCommaSeparated(servicesToRestart);
            LANDETROLog.LogInfo("Save the following state: LastUpdate = {0}; Updater = {1};UpdatePath = {2};  UpdatePath = {3}; UpdateInstalled = {4}; Retries = {5}; ProcessesToRestart = {6}; ServicesToRestart = {7}.",
                updateState.LastUpdate, updateState.Updater, updateState.UpdatePath, patch, updateState.UpdateInstalled, updaterUpdateRetries, processes, services);
            commonOp.SaveUpdaterStateConfiguration(Configuration.UpdaterStateFilePath, updateState);
            LANDETROLog.LogInfo("State saved.");
        }

        /// <summary>
        /// Joins items with ", ", so ["a", "b"] gives "a, b", and an empty or null list gives
        /// "[NONE]". TrimEnd removes every trailing comma and space, including any that belong to
        /// the last item itself.
        /// </summary>
        private string FormatStringListToCommaSeparated(List<string> list)
        {
            string result = string.Empty;
            if (list != null)
            {                
                foreach (var item in list)
                {
                    result += item + ", ";
                }
            }
            if (String.IsNullOrEmpty(result))
            {
                result = "[NONE]";
            }
            else
                result = result.TrimEnd(new char[] { ',', ' ' });
            return result;
        }

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // The base folder is normalised to end in exactly one separator, so that "C:\Patches"
            // does not also accept "C:\PatchesOld\x". An empty base is resolved against the
            // current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The comparison ignores case. A path equal to the base folder itself, without a
            // trailing separator, is not counted as inside it.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extract file
        /// </summary>
        /// <param name="cabFile"></param>
        /// <param name="destination"></param>
        public string ExtractFile(string cabFile, string destination)
        {
            char[] delimiterChars = { ';' };
            string[] words;
            string folderPath = string.Empty;
            string folderName = string.Empty;
            StreamReader readFile = null;
            string filePath = string.Empty;
            string line = string.Empty;
            
            try
            {
                // If the cab is absent, the method returns an empty path, which
                // UpdateInstallProcedure treats as an extraction failure.
                if (File.Exists(cabFile))
                {
                    LANDETROLog.LogInfo("Exctract file from {0} to {1}", cabFile, destination);                    
                    // Runs expand on the cab with -F:* to extract every file into the destination,
                    // and waits for it to finish before checking the result.
                    Process.Start(new ProcessStartInfo 
                    {
                        FileName = expand,
                        Arguments = "\"" + cabFile + "\" -F:* \"" + destination + "\"",
                        CreateNoWindow = true,
                        
                    }).WaitForExit();

                    // The expected result is destination\<cab name without extension>. This path
                    // is returned whether or not the folder exists afterwards.
                    folderPath = Path.Combine(destination, Path.GetFileNameWithoutExtension(cabFile));

                    folderName = Path.GetFileName(folderPath);
                    //#DLIB-115 - Remove use of RelativeStructure from autoupdate #AutoUpdate to fix Process.Start double quotation issue

                    filePath = Configuration.PatchesFolder + @"\file_" + folderName + ".txt";
                    //directory was not created during extraction
                    if (!Directory.Exists(folderPath))
                    {
                        LANDETROLog.LogInfo("Missing directory: {0}", folderPath);
                        if (File.Exists(filePath))
                        {
                            LANDETROLog.LogInfo("Path file is present: {0}", filePath);
                            try
                            {
                                readFile = new StreamReader(filePath);
                               
                                // A line without a ';' makes words[1] throw. The catch below then
                                // stops reading the remaining lines and closes the reader.
                                while ((line = readFile.ReadLine()) != null)
                                {
                                    words = line.Split(delimiterChars);
                                    LANDETROLog.LogInfo("File is: {0}", words [0]);
                                    LANDETROLog.LogInfo("File path is: {0}", words [1]);
                                    // An entry whose source or target resolves outside the patches
                                    // folder is skipped.
                                    if (!IsInsideFolder(Configuration.PatchesFolder, Configuration.PatchesFolder + @"\" + words [0])
                                        || !IsInsideFolder(Configuration.PatchesFolder, Configuration.PatchesFolder + @"\" + words [1]))
                                    {
                                        LANDETROLog.LogWarning("Invalid file path entry: {0}", line);
                                        continue;
                                    }
                                    //if file path does not exists create it
                                    if (!File.Exists(Configuration.PatchesFolder + @"\" + words [1]))
                                    {
                                        // Creates the target folder and moves the file there, but
                                        // only when no file already exists at the target.
                                        // Otherwise the source stays where it is.
                                        string pathToDirectory = Path.GetDirectoryName(Configuration.PatchesFolder + @"\" + words [1]);
                                        Directory.CreateDirectory(pathToDirectory);
                                        //after path is created move file to new location                                        
                                        File.Move(Configuration.PatchesFolder + @"\" + words [0], Configuration.PatchesFolder + @"\" + words [1]);
                                    }
                                }
                                readFile.Close();
                                File.Delete(filePath);
                            }
                            catch (Exception ex)
                            {
                                LANDETROLog.LogError("{0}", ex.Message);
                                if (readFile != null)
                                {
                                    readFile.Close();
                                }
                            }
                        }                        
                    }
                    // Once expand has run, the mapping file is removed in every case, including
                    // after a read error.
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                else
                {
                    LANDETROLog.LogWarning("The source file {0} does not exist!", cabFile);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Exctract file from {0} to {1} failed! {2}", cabFile, destination, ex.Message);
            }
            return folderPath;
        }
        /// <summary>
        /// Return a list of updates from updateinfo, that are missing
        /// </summary>
        /// <param name="updateinfo"></param>
        /// <param name="updateHistory"></param>
        /// <returns></returns>
        public List<UpdatePackage> GetMissingUpdates(List<UpdatePackage> updateinfo, List<UpdatePackage> updateHistory)
        {
            // Takes the newest UpdateDate from the instance field this.updateHistory as the
            // cutoff. Every info package dated strictly after the cutoff counts as missing, so one
            // with the same date as the newest installed package counts as installed.
            LANDETROLog.LogInfo("Get missing patches");
            // With an empty history, the cutoff stays at DateTime.MinValue and almost every info
            // package counts as missing.
            DateTime InstallDate = DateTime.MinValue;
            try
            {
                foreach (UpdatePackage package in this.updateHistory)
                {
                    if (package.UpdateDate > InstallDate)
                    {
                        InstallDate = package.UpdateDate;
                    }
                }

                // The updatesMissing field is cleared and refilled in updateinfo order. The sorted
                // copy is only the return value.
                updatesMissing.Clear();
                LANDETROLog.LogInfo("Get all updates which are newer then: {0}", InstallDate.ToString());
                foreach (UpdatePackage package in updateinfo)
                {
                    if (package.UpdateDate > InstallDate)
                    {
                        LANDETROLog.LogInfo("Patch {0} is newer then {1} date which means that this patch is missing!", package.PatchID, InstallDate.ToString());
                        updatesMissing.Add(package);
                    }
                }
                LANDETROLog.LogInfo("A number of: '{0}' updates were found missing", updatesMissing.Count);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Getting the missing updates failed! {0}", ex.Message);
            }
            // An exception is logged, and whatever was collected before it is still sorted and
            // returned.
            return (updatesMissing.OrderBy(update => update.UpdateDate)).ToList();
        }

        /// <summary>
        /// Clears the updateHistory field, refills it, and returns that same list. When the file is
        /// absent, an empty one is written first so that the reader always has a file to open.
        /// </summary>
        public List<UpdatePackage> LoadUpdateHistory(string productCode)
        {
            updateHistory.Clear();
            if (!File.Exists(Configuration.UpdateHistoryFilePath))
            {
                commonOp.SaveAutoUpdatePackageData(Configuration.UpdateHistoryFilePath, updateHistory);
            }
            XmlSerializer deserializer;
            // The reader is opened outside the try, so failing to create or open the file throws
            // to the caller.
            StreamReader streamReader = new StreamReader(Configuration.UpdateHistoryFilePath);
            List<UpdatePackage> data = new List<UpdatePackage>();
            try
            {
                LANDETROLog.LogInfo("Load local update history information");
                deserializer = new XmlSerializer(typeof(List<UpdatePackage>));
                data = (List<UpdatePackage>)deserializer.Deserialize(streamReader);
                streamReader.Close();
                LANDETROLog.LogInfo("Get only the updates that match '{0}' product code from local update history", productCode);
                foreach (UpdatePackage update in data)
                {
                    // Keeps only entries with this product code whose PatchID compares at or above
                    // the configured build number. The same filter is used for the information
                    // file.
                    if (update.ProductCode == productCode && commonOp.CompareBuildNumbers(update.PatchID, updateConfiguration.GetBuildNumber()) >= 0)
                    {
                        updateHistory.Add(update);
                    }
                }
                LANDETROLog.LogInfo("There are a total of {0} patches in {1} that match the product code {2} and are newer then {3}",
                                updateHistory.Count.ToString(), Configuration.UpdateHistoryFilePath, productCode, updateConfiguration.GetBuildNumber());
            }
            catch (Exception ex)
            {
                // A file that cannot be parsed is deleted after the reader is closed, so the next
                // load starts with an empty history.
                LANDETROLog.LogError("Loading the update history from file {0} failed! {1}", Configuration.UpdateHistoryFilePath, ex.Message);
                LANDETROLog.LogInfo("Removing update history file!");
                streamReader.Close();

                File.SetAttributes(Configuration.UpdateHistoryFilePath, FileAttributes.Normal);
                File.Delete(Configuration.UpdateHistoryFilePath);
            }
            return updateHistory;
        }

        /// <summary>
        /// Works the same as the overload above, but filters with the build number of the
        /// configuration passed in rather than the field.
        /// </summary>
        public List<UpdatePackage> LoadUpdateHistory(string productCode, AutoUpdateConfiguration config)
        {
            updateHistory.Clear();
            if (!File.Exists(Configuration.UpdateHistoryFilePath))
            {
                commonOp.SaveAutoUpdatePackageData(Configuration.UpdateHistoryFilePath, updateHistory);
            }
            XmlSerializer deserializer;
            StreamReader streamReader = new StreamReader(Configuration.UpdateHistoryFilePath);
            List<UpdatePackage> data = new List<UpdatePackage>();
            try
            {
                LANDETROLog.LogInfo("Load local update history information");
                deserializer = new XmlSerializer(typeof(List<UpdatePackage>));
                data = (List<UpdatePackage>)deserializer.Deserialize(streamReader);
                streamReader.Close();
                LANDETROLog.LogInfo("Get only the updates that match '{0}' product code from local update history", productCode);
                foreach (UpdatePackage update in data)
                {
                    if (update.ProductCode == productCode && commonOp.CompareBuildNumbers(update.PatchID, config.GetBuildNumber()) >= 0)
                    {
                        updateHistory.Add(update);
                    }
                }
                LANDETROLog.LogInfo("There are a total of {0} patches in {1} that match the product code {2} and are newer then {3}",
                                updateHistory.Count.ToString(), Configuration.UpdateHistoryFilePath, productCode, config.GetBuildNumber());
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Loading the update history from file {0} failed! {1}", Configuration.UpdateHistoryFilePath, ex.Message);
                LANDETROLog.LogInfo("Removing update history file!");
                streamReader.Close();

                File.SetAttributes(Configuration.UpdateHistoryFilePath, FileAttributes.Normal);
                File.Delete(Configuration.UpdateHistoryFilePath);
            }
            return updateHistory;
        }

        /// <summary>
        /// Loads the compressed update information file then
        /// Deserializes the list of Updates
        /// </summary>
        public List<UpdatePackage> LoadUpdateInfo(string productCode)
        {
            // The information file is gzip-compressed XML. updateInfo is cleared and refilled only
            // after the file has been parsed, so a missing or unreadable file returns the field
            // with its earlier contents.
            List<UpdatePackage> data = new List<UpdatePackage>();
            try
            {
                if (File.Exists(downloadTo))
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(List<UpdatePackage>));
                    using (FileStream fileStream = new FileStream(downloadTo, FileMode.Open, FileAccess.Read))
                    {
                        LANDETROLog.LogInfo("Load auto update information");
                        GZipStream gZipStream = new GZipStream(fileStream, CompressionMode.Decompress);
                        // DTD processing is prohibited and no resolver is set, so the XML reader
                        // does not process a DTD or fetch any external resource.
                        XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                        data = (List<UpdatePackage>)deserializer.Deserialize(XmlReader.Create(gZipStream, readerSettings));
                        gZipStream.Close();
                        fileStream.Close();
                    }
                    updateInfo.Clear();
                    LANDETROLog.LogInfo("Get only the updates that match '{0}' product code from auto update information", productCode);
                    // The same product-code and build-number filter is applied as in
                    // LoadUpdateHistory.
                    foreach (UpdatePackage update in data)
                    {
                        if (update.ProductCode == productCode && commonOp.CompareBuildNumbers(update.PatchID, updateConfiguration.GetBuildNumber()) >= 0)
                        {
                            updateInfo.Add(update);
                        }
                    }
                    LANDETROLog.LogInfo("There are a total of {0} patches in {1} that match the product code {2} and are newer then {3}",
                                     updateInfo.Count.ToString(), downloadTo, productCode, updateConfiguration.GetBuildNumber());
                }
                else
                {
                    LANDETROLog.LogInfo("Object file does not exist: {0}! ", downloadTo);
                }

            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Loading the update information from file {0} failed! {1}", downloadTo, ex.Message);
            }
            return updateInfo;
        }

        public bool TestGzipHeader(byte[] gzArchiveArray)
        {
            // Checks only the two gzip magic bytes, 0x1f then 0x8b. An array shorter than two
            // bytes returns false.
            return gzArchiveArray.Length >= 2 && gzArchiveArray[0] == 0x1f && gzArchiveArray[1] == 0x8b;
        }

        /// <summary>
        /// Errors are logged and never thrown, so callers detect a failed download by checking
        /// whether the file exists.
        /// </summary>
        public void DownloadFile(string downloadFromURL, string downloadToPath)
        {
            LANDETROLog.LogInfo("Download file from {0} to {1}", downloadFromURL, downloadToPath);
            try
            {
                // Credentials are assigned last in GetWebClient. If setup fails before that point,
                // it is attempted again on the next download.
                if (m_client.Credentials == null)
                {
                    GetWebClient();
                }
                m_client.DownloadFile(downloadFromURL, downloadToPath);
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to download {0}, {1}", downloadFromURL, ex.Message);
            }
        }

        private WebClient GetWebClient()
        {
            // Both values are decrypted before the try. A decrypt failure therefore propagates to
            // DownloadFile's handler and leaves Credentials null.
            string user = Encrypter.Decrypt(LandetroKeyUser);
            string pass = Encrypter.Decrypt(LandetroKeyPass);
            try
            {
                if (m_client != null)
                {
                    // The proxy is built only once per instance, and only when the configuration
                    // asks for one.
                    if (updateConfiguration.UseProxy)
                    {
                        if (m_proxy == null)
                        {
                            GetProxy();
                        }
                        m_client.Proxy = m_proxy;
                    }
                    m_client.Credentials = new NetworkCredential(user, pass);
                }

            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to initialize web client {0}", ex.Message);
            }
            return m_client;
        }

        private IWebProxy GetProxy()
        {
            string user = Encrypter.Decrypt(updateConfiguration.ProxyUserName);
            string pass = Encrypter.Decrypt(updateConfiguration.ProxyPassword);
            // Without a configured host, the system proxy is used. An explicit host is used only
            // after IsProxyAddressValid manages a TCP connection to it.
            if (string.IsNullOrEmpty(updateConfiguration.ProxyHost) || string.IsNullOrEmpty(updateConfiguration.ProxyPort.ToString()))
            {
                m_proxy = WebRequest.GetSystemWebProxy();
            }
            else
            {
                if (IsProxyAddressValid())
                {
                    m_proxy = new WebProxy(updateConfiguration.ProxyHost, updateConfiguration.ProxyPort);

                    if (m_proxy == null)
                    {
                        m_proxy = WebRequest.GetSystemWebProxy();
                    }
                }
                else
                {
                    m_proxy = WebRequest.GetSystemWebProxy();
                }

            }
            //check Proxy authentication
            if (updateConfiguration.ProxyAuthentication)
            {
                //if username and password are null then we need to set the default credentials
                m_proxy.Credentials = new NetworkCredential(user, pass);
                if (m_proxy.Credentials == null)
                {
                    m_proxy.Credentials = CredentialCache.DefaultCredentials;
                }
            }
            else
            {
                m_proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            return m_proxy;
        }

        /// <summary>
        /// Resolves the proxy host and tries a TCP connection to each address on ProxyPort. The
        /// first successful connection returns true. Any exception, whether from DNS or a refused
        /// connection, ends the search with false, even if later addresses were not tried.
        /// </summary>
        private bool IsProxyAddressValid()
        {
            bool isValid = false;
            try
            {
                string hostname = updateConfiguration.ProxyHost;
                //Get the Ip address
                IPAddress[] address = Dns.GetHostAddresses(hostname);
                foreach (IPAddress ip in address)
                {
                    IPEndPoint ipEnd = new IPEndPoint(ip, updateConfiguration.ProxyPort);
                    using (System.Net.Sockets.Socket socket =
                    new System.Net.Sockets.Socket(ipEnd.AddressFamily,
                    System.Net.Sockets.SocketType.Stream,
                    System.Net.Sockets.ProtocolType.Tcp))
                    {
                        // The blocking Connect runs with the socket's default timeout. The socket
                        // is disposed by the using block whatever the outcome.
                        socket.Connect(ipEnd);

                        if (socket.Connected)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogWarning("Proxy address: {0} or port: {1} are invalid: {2}", updateConfiguration.ProxyHost, updateConfiguration.ProxyPort, ex.Message);
                isValid = false;
            }
            return isValid;
        }

        private void SendMail(string subject, string body, bool isHtml)
        {
            try
            {
                // The port setting is converted with Convert.ToInt32. Every failure, including a
                // bad port or address and a send timeout after 10 seconds, is swallowed by the
                // catch below and logged as a warning.
                SmtpClient client = new SmtpClient(updateConfiguration.UpdatesNotificationServerName, System.Convert.ToInt32(updateConfiguration.UpdatesNotificationServerPort));
                client.Timeout = 10000;
                client.Credentials = CredentialCache.DefaultNetworkCredentials;
                MailMessage mail = new MailMessage(updateConfiguration.UpdatesNotificationEmailFrom, updateConfiguration.UpdatesNotificationEmailTo, subject, body);
                // From is replaced so that the sender address carries the configured display name.
                mail.From = new MailAddress(updateConfiguration.UpdatesNotificationEmailFrom, updateConfiguration.UpdatesNotificationSenderName);
                mail.IsBodyHtml = isHtml;
                mail.BodyEncoding = Encoding.Default;
                client.Send(mail);
            }
            catch
            {
                LANDETROLog.LogWarning("Sending --{0}-- messages failed!", subject);
            }
        }

        /// <summary>
        /// The encrypted user name that GetWebClient decrypts for the download credentials.
        /// </summary>
        private static string LandetroKeyUser
        {
            get
            {
                return "ENCRYPTED_USER_PLACEHOLDER";
            }
        }

        /// <summary>
        /// The encrypted password that GetWebClient decrypts for the download credentials.
        /// </summary>
        private static string LandetroKeyPass
        {
            get
            {
                return "ENCRYPTED_PASSWORD_PLACEHOLDER";
            }
        }

        #endregion
    }

}
