// Stand-in for the client of the database server (DLib), which is reached over remoting and
// can't be had: the server is kept in the folder named by DLIB_SERVER_PATH on this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UpdaterLib;

namespace DLibCommon
{
    public static class DLibClient
    {
        public static string ServerHost
        {
            get { return Environment.GetEnvironmentVariable("DLIB_SERVER_HOST") ?? "localhost"; }
        }

        public static DLibServer GetServer()
        {
            return new DLibServer(Environment.GetEnvironmentVariable("DLIB_SERVER_PATH"));
        }
    }

    public class DLibServer
    {
        private readonly string folder;

        public DLibServer(string folder)
        {
            this.folder = folder;
        }

        private string AutoUpdateFile(string name)
        {
            return Path.Combine(Path.Combine(Path.Combine(folder, "Data"), "AutoUpdate"), name);
        }

        public string GetExecutionPath()
        {
            return folder;
        }

        public void Ping()
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                throw new InvalidOperationException("The database server is offline.");
            }
        }

        public string GetDatabaseBuildNumber()
        {
            return File.ReadAllText(Path.Combine(folder, "BuildNumber.txt")).Trim();
        }

        public List<string> GetInstalledUpdates()
        {
            return new Operations().GetInstalledUpdatesById(AutoUpdateFile("updateHistory.xml"));
        }

        public UpdaterState GetDatabaseUpdaterState()
        {
            return new Operations().LoadUpdaterStateConfiguration(AutoUpdateFile("updaterState.xml"), new UpdaterState());
        }

        public bool StartUpdater()
        {
            string updater = string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "Updater.exe");
            if (updater == null || !File.Exists(updater))
            {
                return false;
            }
            Process.Start(new ProcessStartInfo(updater, "true true") { UseShellExecute = false, WorkingDirectory = folder });
            return true;
        }
    }
}
