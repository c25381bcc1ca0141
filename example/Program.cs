/*
 * Prints what UpdaterLib reads from an update history file (first argument) and a missing-updates
 * file (second argument): the installed patch IDs, the minimum database build and database patches
 * those installed patches need, and each missing patch with its file name and message.
 */
using System;
using System.Collections.Generic;
using UpdaterLib;

namespace Example
{
    /// <summary>
    /// Example.exe updateHistory.xml missingUpdates.xml: what another program reads through UpdaterLib.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Operations operations = new Operations();

            Console.WriteLine("Installed patches: {0}", string.Join(", ", operations.GetInstalledUpdatesById(args[0])));

            Dependencies dependencies = operations.GetDependenciesOfInstalledUpdates(args[0]);
            Console.WriteLine("Minimum database build: {0}", dependencies.MinRequiredDLibBuild);
            // DLibDependencies may be null, so an empty list is printed instead.
            Console.WriteLine("Database patches needed: {0}", string.Join(", ", dependencies.DLibDependencies ?? new List<string>()));

            foreach (UpdatePackage missing in operations.LoadMissingUpdates(args[1]))
            {
                Console.WriteLine("Missing {0} ({1}): {2}", missing.PatchID, missing.FileName, missing.Message);
            }
        }
    }
}
