namespace Updater
{
    public static class Program
    {
        /// <summary>
        /// Updater.exe [forceInstallUpdates] [ignoreRunningProcesses], each true or false, default false.
        /// </summary>
        public static void Main(string[] args)
        {
            bool forceInstallUpdates = args.Length > 0 && bool.Parse(args[0]);
            bool ignoreRunningProcesses = args.Length > 1 && bool.Parse(args[1]);
            new UpdaterProcess().Update(forceInstallUpdates, ignoreRunningProcesses);
        }
    }
}
