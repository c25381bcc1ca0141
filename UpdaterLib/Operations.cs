/*
 * Wraps the Windows operations an updater needs: stopping, killing and starting services, finding,
 * killing and launching processes, and ordering build numbers. It also reads and writes the
 * updater's XML files through XmlSerializer. Most methods catch their own exceptions, log them
 * through LANDETROLog, and report failure as false, -1, an empty list or a previously loaded
 * object instead of throwing. StartService relies on KillService, the installed-update queries all
 * build on GetInstalledUpdatesByPackage, and dependency merging relies on CompareBuildNumbers. The
 * instance keeps the last loaded configuration and updater state in fields, which the load methods
 * return when a read fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using System.Net;
using System.Xml.Serialization;
using Logger;

namespace UpdaterLib
{
    public class Operations
    {
        /// <summary>
        /// Set by each StopService call and reused in its catch block to re-read the status.
        /// </summary>
        ServiceController serviceEngine;
        /// <summary>
        /// Last configuration loaded by this instance; a failed load returns it unchanged, or null
        /// if nothing was loaded yet.
        /// </summary>
        AutoUpdateConfiguration updateConfiguration; 
        /// <summary>
        /// Same role for LoadUpdaterStateConfiguration.
        /// </summary>
        UpdaterState updaterState;
         
        public Operations()
        {
            
        }

        /// <summary>
        /// Removes from the caller's list every name whose service is installed and currently
        /// Stopped. Names of services that aren't installed, and services in any other state, stay
        /// in the list. It loops over a copy because editing a List while enumerating it throws.
        /// RemoveAll drops all duplicates of a name at once, and the installed services are fetched
        /// again for each name.
        /// </summary>
        public void GetRunngingServices(ref List<string> serviceNames)
        {                        
            ServiceController controllerService;                                

            List<string> newServicesName = new List<string>(serviceNames);            

            foreach (string service in newServicesName)
            {
                bool anyService = ServiceController.GetServices().Any(s => s.ServiceName == service);

                if (anyService)
                {
                    controllerService = new ServiceController(service);

                    if (controllerService.Status == ServiceControllerStatus.Stopped)
                    {
                        serviceNames.RemoveAll(proc => proc == service);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true once the service has reached a state other than StopPending. The wait after
        /// Stop polls every 500 ms with no upper bound while the state is StopPending.
        /// </summary>
        public bool StopService(string serviceName)
        {
            LANDETROLog.LogInfo("Stop Service {0} >>",serviceName);

            bool isOk = true;

            try
            {
                serviceEngine = new ServiceController(serviceName);

                if (serviceEngine != null)
                {
                    serviceEngine.Refresh();

                    // Stop is issued only from states other than Stopped and StopPending, so a
                    // stop already under way is just waited on.
                    if (serviceEngine.Status != ServiceControllerStatus.Stopped && serviceEngine.Status != ServiceControllerStatus.StopPending)
                    {
                        LANDETROLog.LogInfo("Service is running. Stop service.");
                        serviceEngine.Stop();
                        serviceEngine.Refresh();
                    }

                    // Leaves as soon as the status is anything but StopPending, including Running,
                    // and that case still returns true.
                    while (serviceEngine.Status == ServiceControllerStatus.StopPending)
                    {
                        Thread.Sleep(500);
                        serviceEngine.Refresh();
                    }
                }

                LANDETROLog.LogInfo("<< Stop Service");
            }
            catch (Exception e)
            {
                // After an error the status is re-read once after half a second; here only an
                // actual Stopped status counts as success.
                Thread.Sleep(500);

                try
                {
                    serviceEngine.Refresh();
                    if (serviceEngine.Status == ServiceControllerStatus.Stopped)
                    {
                        isOk = true;
                        LANDETROLog.LogInfo("<< Stop Service");
                    }
                    else
                    {
                        isOk = false;
                        LANDETROLog.LogError("Couldn't stop service {0}, {1}", serviceName, e.Message);
                    }
                }
                catch (Exception)
                {
                    isOk = true; // There is a bug in windows when services a stated and stopped too quick, we need to accept the error
                }               
            }

            return isOk;
        }

        /// <summary>
        /// Kills every process whose name matches the executable in the service's registry
        /// ImagePath; StartService calls it when a service is paused or stuck in StopPending.
        /// Returns false when no ImagePath is found or any kill throws.
        /// </summary>
        public bool KillService(string serviceName)
        {
            bool isOk = true;

            try
            {
                // Can't find the host executable using the services API because there isn't any method in 
                string execPath = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\services\" + serviceName, "ImagePath", null);
                // Registry.GetValue gives null when the key is absent, so an unknown service name
                // ends here with false and nothing killed.
                isOk = !String.IsNullOrEmpty(execPath);
                if (isOk)
                {                    
                    // Quotes are removed so the path can be split. For example, "C:\Svc\host.exe"
                    // becomes C:\Svc\host.exe, giving file name host.exe and process name host,
                    // the form GetProcessesByName expects.
                    execPath = execPath.Replace("\"", String.Empty);
                    LANDETROLog.LogInfo("Service path: {0}", execPath);
                    string exec = Path.GetFileName(execPath);
                    string processName = Path.GetFileNameWithoutExtension(exec);

                    Process[] processes = Process.GetProcessesByName(processName);
                    if (processes != null && processes.Length > 0)
                    {
                        foreach (Process proc in processes)
                        {
                            // An exception from any Kill ends the loop, leaving the remaining
                            // processes running, and false is returned.
                            proc.Kill();
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                LANDETROLog.LogError("Exception when trying to kill executable for service {0}. Error is: {1}", serviceName, ex.ToString());
                isOk = false;
            }

            return isOk;
        }       

        /// <summary>
        /// Returns 0 when the service is already running or starting, or when Start was issued, and
        /// -1 on any failure. Start is only sent from Stopped, so other states are first driven
        /// there: paused states by killing the process, and StopPending by waiting and then
        /// killing.
        /// </summary>
        public int StartService(string serviceName)
        {
            LANDETROLog.LogInfo("Starting service {0} >>",serviceName);

            int result = 0;

            try
            {
                ServiceController controller = new ServiceController(serviceName);
                controller.Refresh();

                if (controller != null)
                {
                    if (controller.Status == ServiceControllerStatus.Running || controller.Status == ServiceControllerStatus.StartPending)
                    {
                        LANDETROLog.LogInfo("Service is already started or starting. Skipping start.");
                    }
                    else
                    {
                        // Handle abnormal states 
                        if (controller.Status == ServiceControllerStatus.ContinuePending ||
                            controller.Status == ServiceControllerStatus.Paused ||
                            controller.Status == ServiceControllerStatus.PausePending)
                        {
                            LANDETROLog.LogWarning("Service {0} in unexpected state {1}. Process will be killed and restarted.", serviceName, controller.Status);
                            // The kill's result is not checked; the status re-read below decides
                            // whether Start happens.
                            KillService(serviceName);
                        }

                        // If its in STOP_PENDING give it some time to finish (up to 30 secs)
                        int waitIterations = 30;
                        // Tests the status cached by the last Refresh, so a service found Paused
                        // above is not StopPending here and goes straight to the Refresh below.
                        // The loop waits at most 30 seconds, one per iteration.
                        for (int i = 0; i < waitIterations && controller.Status == ServiceControllerStatus.StopPending; i++)
                        {
                            Thread.Sleep(1000);
                            controller.Refresh();
                        }
                        if (controller.Status == ServiceControllerStatus.StopPending)
                        {
                            LANDETROLog.LogWarning("Service {0} failed to stop. Process will be killed and restarted.", serviceName);
                            KillService(serviceName);
                        }

                        // Fresh status after any kill, so the Stopped test reflects whether the
                        // process has gone.
                        controller.Refresh();

                        // No status check follows Start; after the 2-second pause the method
                        // returns 0 whether or not the service reached Running.
                        if (controller.Status == ServiceControllerStatus.Stopped)
                        {
                            LANDETROLog.LogInfo("Service is stopped. Starting service.");
                            // Successfully stopped the service (in all cases we attempt to, regardless of previous state)
                            controller.Start();
                            // Allow the service to start up and enter it's running state before we move on.
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            LANDETROLog.LogError("Could not put service {0} in stopped state, instead it remains in {1}.", serviceName, controller.Status);
                            result = -1;
                        }
                    }
                }
                else
                {
                    LANDETROLog.LogError("Could not get service controller for service " + serviceName);
                    result = -1;
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogError("Exception starting service {0}: {1}", serviceName, e.Message);
                result = -1;
            }

            LANDETROLog.LogInfo("<< Starting service {0} {1}.", serviceName, result == 0 ? "successful" : "failed");

            return result;
        }

        /// <summary>
        /// Matches an exact name, ignoring case, after stripping the extension. So app.exe, APP and
        /// app all find a process named app, and my.tool.exe becomes my.tool.
        /// </summary>
        public bool CheckProcessIsOpened(string processName)
        {
            processName = Path.GetFileNameWithoutExtension(processName);

            Process[] proc = Process.GetProcesses();

            bool isOk = proc.Any(p => p.ProcessName.ToLowerInvariant() == processName.ToLowerInvariant());
            
            LANDETROLog.LogInfo("Process -> {0} is opened = {1}", processName, isOk.ToString());
            
            return isOk;
        }

        /// <summary>
        /// Kills only the first process whose name contains processName as a case-sensitive
        /// substring, so note would also match notepad. Returns true when nothing matched.
        /// </summary>
        public bool KillProcess(string processName)
        {
            bool isOk = true;

            try
            {
                Process[] procs = Process.GetProcesses();

                foreach (Process proc in procs)
                {                    
                    if (proc.ProcessName.Contains(processName))
                    {
                        LANDETROLog.LogInfo("{0} is running. Proccess will be killed.", processName);
                        proc.Kill();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Couldn't kill {0}, {1}.", processName, ex.Message);
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Keeps only the names CheckProcessIsOpened finds running, iterating a copy so the
        /// caller's list can be edited in place.
        /// </summary>
        public void GetRunngingProcesses(ref List<string> processesNames)
        {
            List<string> newProcessName = new List<string>(processesNames);

            foreach (string process in newProcessName)
            {
                if (!CheckProcessIsOpened(process))
                {
                    processesNames.RemoveAll(proc => proc == process);
                }
            }
        }

        /// <summary>
        /// Kills every running process whose lower-cased name is in the set, so entries must be
        /// lower case and without .exe to match. The first failed Kill stops the loop, and the log
        /// names the process it failed on. Processes enumerated after it are left alone.
        /// </summary>
        public bool KillProcesses(SortedSet<string> processesNames)
        {
            bool isOk = true;
            string procInProcesses = string.Empty;

            try
            {
                Process[] procs = Process.GetProcesses();

                foreach (Process proc in procs)
                {                    
                    procInProcesses = proc.ProcessName.ToLowerInvariant();
                    
                    if (processesNames.Contains(procInProcesses))
                    {
                        LANDETROLog.LogInfo("{0} is running. Proccess will be killed.", procInProcesses);
                        proc.Kill();                        
                    }
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Couldn't kill {0}, {1}.", procInProcesses, ex.Message);
                isOk = false;
            }

            return isOk;
        }

        /// <summary>
        /// Relative names are resolved against Configuration.HomeFolder, while Path.Combine keeps a
        /// rooted processName as given. Returns false only when Process.Start throws.
        /// </summary>
        public bool StartProcess(string processName)
        {
            bool isOk = true;
            LANDETROLog.LogInfo("Starting process {0} ---", processName);

            try
            {
                Process.Start(new ProcessStartInfo() { FileName = Path.Combine(Configuration.HomeFolder, processName), CreateNoWindow = true });
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Exception invoking {0}: {1}, {2}", processName, ex.Message,ex.InnerException != null ? ex.InnerException.ToString() : string.Empty);
                isOk = false;
            }

            LANDETROLog.LogInfo("Process {0} started.", processName);

            return isOk;
        }

        /// <summary>
        /// Compares two build numbers part by part as numbers, so "10" is above "9"; where a part is not a
        /// number they are compared as text.
        /// </summary>
        public int CompareBuildNumbers(string first, string second)
        {
            // For example, 1.10.2 against 1.9 stops at the second part with 10 > 9 and returns
            // positive. 1.2 against 1.2.0 matches on the shared parts and the shorter one sorts
            // first. An empty string splits into one empty part, fails parsing and falls back to
            // text comparison, where any non-empty string sorts after it.
            string[] firstParts = first.Split('.');
            string[] secondParts = second.Split('.');
            for (int i = 0; i < firstParts.Length && i < secondParts.Length; i++)
            {
                long firstPart, secondPart;
                if (!long.TryParse(firstParts[i], out firstPart) || !long.TryParse(secondParts[i], out secondPart))
                {
                    // The fallback compares the whole strings with the current culture, not just
                    // the part that failed to parse.
                    return first.CompareTo(second);
                }
                if (firstPart != secondPart)
                {
                    return firstPart.CompareTo(secondPart);
                }
            }
            return firstParts.Length.CompareTo(secondParts.Length);
        }

        public bool IsIp(string str, out IPAddress addr)
        {
            // addr is null when parsing fails.
            return IPAddress.TryParse(str, out addr);
        }

        /// <summary>
        /// Returns an empty list if the file is missing or cannot be deserialized.
        /// </summary>
        public List<UpdatePackage> LoadMissingUpdates(string updatesMissingFilePath)
        {
            List<UpdatePackage> updates = new List<UpdatePackage>();

            try
            {
                LANDETROLog.LogInfo("Load {0}",updatesMissingFilePath);

                using (StreamReader streamReader = new StreamReader(updatesMissingFilePath))
                {
                    // XmlSerializer for List<UpdatePackage> reads an ArrayOfUpdatePackage root,
                    // the same shape SaveAutoUpdatePackageData writes.
                    XmlSerializer serializator = new XmlSerializer(typeof(List<UpdatePackage>));
                    updates = (List<UpdatePackage>)serializator.Deserialize(streamReader);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to load update configuration from file: {0}, {1}", updatesMissingFilePath, ex.Message);
            }

            return updates;
        }

        /// <summary>
        /// Reads the update-history file. Any read or deserialization error is logged and an empty
        /// list returned, so callers see a missing history the same as an empty one.
        /// </summary>
        public List<UpdatePackage> GetInstalledUpdatesByPackage(string updatesHistory)
        {
            List<UpdatePackage> installedPatches = new List<UpdatePackage>();

            try
            {
                LANDETROLog.LogInfo("Load {0}", updatesHistory);                
                using (StreamReader streamReader = new StreamReader(updatesHistory))
                {
                    XmlSerializer serializator = new XmlSerializer(typeof(List<UpdatePackage>));
                    installedPatches = (List<UpdatePackage>)serializator.Deserialize(streamReader);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to get installed patches from file: {0}, {1}", updatesHistory, ex.Message);
            }

            return installedPatches;
        }

        /// <summary>
        /// One PatchID per history entry in file order, duplicates and null IDs included; empty
        /// when the history can't be read.
        /// </summary>
        public List<string> GetInstalledUpdatesById(string updatesHistory)
        {
            List<string> installedPatches = new List<string>();

            try
            {
                List<UpdatePackage> patches = GetInstalledUpdatesByPackage(updatesHistory);

                if(patches != null && patches.Count >0)
                {
                    installedPatches = patches.Select(package => package.PatchID).ToList();
                }                
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to get installed patches from file: {0}, {1}", updatesHistory, ex.Message);
            }

            return installedPatches;
        }

        /// <summary>
        /// Picks the highest MinRequiredDLibBuild across installed patches and keeps only the
        /// distinct dependencies not below it, comparing them as build numbers. With no history, both
        /// properties stay null.
        /// </summary>
        public Dependencies GetDependenciesOfInstalledUpdates(string updatesHistory)
        {
            Dependencies finalDependencies = new Dependencies();
            List<string> allAllowedDependencies = new List<string>();
            List<string> finalDependencyList = new List<string>();
            string minRequiredDLibBuild = string.Empty;
            try
            {
                List<UpdatePackage> patches = GetInstalledUpdatesByPackage(updatesHistory);

                if (patches != null && patches.Count > 0)
                {
                    List<string> allDependencies = new List<string>();

                    foreach (UpdatePackage patch in patches)
                    {
                        if (patch.UpdateDependencies != null)
                        {
                            if (patch.UpdateDependencies.DLibDependencies != null && patch.UpdateDependencies.DLibDependencies.Count > 0)
                            {
                                allDependencies.AddRange(patch.UpdateDependencies.DLibDependencies);
                            }
                            // minRequiredDLibBuild starts as the empty string, which
                            // CompareBuildNumbers orders below any non-empty build, so the first
                            // non-empty minimum is taken. Later ones replace it when equal or
                            // higher, so 2.1 then 2.10 leaves 2.10.
                            if (!string.IsNullOrEmpty(patch.UpdateDependencies.MinRequiredDLibBuild)
                                && CompareBuildNumbers(patch.UpdateDependencies.MinRequiredDLibBuild, minRequiredDLibBuild) >= 0)
                            {
                                minRequiredDLibBuild = patch.UpdateDependencies.MinRequiredDLibBuild;
                            }
                        }
                    }

                    // If patches exist but none sets a minimum, this becomes the empty string
                    // rather than null.
                    finalDependencies.MinRequiredDLibBuild = minRequiredDLibBuild;

                    allAllowedDependencies = allDependencies.Distinct().ToList();

                    foreach(string dependency in allAllowedDependencies)
                    {
                        // With minimum 2.10 and dependencies 2.1, 2.10, 2.10 and 3.0, Distinct
                        // leaves three and this test keeps 2.10 and 3.0. An empty minimum keeps
                        // every dependency.
                        if(CompareBuildNumbers(dependency, minRequiredDLibBuild) >= 0)
                        {
                            finalDependencyList.Add(dependency);
                        }
                    }

                    finalDependencies.DLibDependencies = finalDependencyList;
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to get all dependencies of installed updates from: {0}, {1}", updatesHistory, ex.Message);
                allAllowedDependencies = new List<string>();
            }

            return finalDependencies;
        }

        /// <summary>
        /// Serializes into memory first and writes the file only once the whole XML exists, so a
        /// serialization error leaves the previous file as it was. Closing the writer flushes it
        /// into the MemoryStream, and ToArray still works on the closed stream.
        /// </summary>
        public void SaveAutoUpdateConfiguration(string updateConfgFilePath, AutoUpdateConfiguration config)
        {
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                StreamWriter streamWriter = new StreamWriter(memoryStream);
                XmlSerializer serializator = new XmlSerializer(typeof(AutoUpdateConfiguration));
                serializator.Serialize(streamWriter, config);
                streamWriter.Close();
                File.WriteAllBytes(updateConfgFilePath, memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to save update configuration to fie: {0}, {1}", updateConfgFilePath, ex.Message);
            }
        }

        /// <summary>
        /// Returns the field, so after a failed read the caller gets this instance's previous
        /// successful load, or null.
        /// </summary>
        public AutoUpdateConfiguration LoadAutoUpdateConfiguration(string updateConfigFilePath)
        {
            try
            {
                LANDETROLog.LogInfo("Load {0}", updateConfigFilePath);

                using (StreamReader streamReader = new StreamReader(updateConfigFilePath))
                {
                    XmlSerializer serializator = new XmlSerializer(typeof(AutoUpdateConfiguration));
                    updateConfiguration = (AutoUpdateConfiguration)serializator.Deserialize(streamReader);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to load update configuration from file: {0}, {1}", updateConfigFilePath, ex.Message);
            }

            return updateConfiguration;
        }

        /// <summary>
        /// Same memory-first write as SaveAutoUpdateConfiguration.
        /// </summary>
        public void SaveUpdaterStateConfiguration(string updaterStateFilePath, UpdaterState state)
        {
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                StreamWriter streamWriter = new StreamWriter(memoryStream);
                XmlSerializer serializator = new XmlSerializer(typeof(UpdaterState));
                serializator.Serialize(streamWriter, state);
                streamWriter.Close();
                File.WriteAllBytes(updaterStateFilePath, memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to save updater state to fie: {0}, {1}", updaterStateFilePath, ex.Message);
            }
        }

        /// <summary>
        /// On first run the given default state is written to disk and then read back, so on
        /// success the result is a deserialized copy, not the object passed in. If the write or
        /// read fails, the last state this instance loaded, or null, comes back.
        /// </summary>
        public UpdaterState LoadUpdaterStateConfiguration(string updaterStateFilePath,UpdaterState state)
        {
            try
            {
                if (!File.Exists(updaterStateFilePath))
                {
                    SaveUpdaterStateConfiguration(updaterStateFilePath, state);
                }

                LANDETROLog.LogInfo("Load {0}", updaterStateFilePath);

                using (StreamReader streamReader = new StreamReader(updaterStateFilePath))
                {
                    XmlSerializer serializator = new XmlSerializer(typeof(UpdaterState));
                    updaterState = (UpdaterState)serializator.Deserialize(streamReader);
                }
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to load updater state from file: {0}, {1}", updaterStateFilePath, ex.Message);
            }

            return updaterState;
        }
       
        /// <summary>
        /// Overwrites the whole file with the given list. Adding one entry therefore means passing
        /// the full history, for example the result of GetInstalledUpdatesByPackage plus the new
        /// package.
        /// </summary>
        public void SaveAutoUpdatePackageData(string fileToWritePackageData, List<UpdatePackage> package)
        {
            try
            {
                LANDETROLog.LogInfo("Save auto update package to local update history");
                MemoryStream memoryStream = new MemoryStream();
                StreamWriter streamWriter = new StreamWriter(memoryStream);
                XmlSerializer serializator = new XmlSerializer(typeof(List<UpdatePackage>));
                serializator.Serialize(streamWriter, package);
                streamWriter.Close();
                File.WriteAllBytes(fileToWritePackageData, memoryStream.ToArray());
            }
            catch (Exception ex)
            {
                LANDETROLog.LogError("Failed to save update package data to fie: {0}, {1}", fileToWritePackageData, ex.Message);
            }
        }
    }
}
