/*
 * Plain data types that Operations serializes with XmlSerializer. Lists of UpdatePackage make up
 * the update-history and missing-updates files, Dependencies sits inside each package, and
 * UpdaterState is the updater state file. XmlSerializer maps each public read/write property to an
 * element and needs a public parameterless constructor, so renaming a property changes the file
 * format.
 */
using System;
using System.Collections.Generic;

namespace UpdaterLib
{
    public class UpdatePackage
    {      
        public string ProductCode { get; set; }
        public string Name { get; set; }
        public string PatchID { get; set; }
        public string UpdateURL { get; set; }
        public string FileName { get; set; }
        public List<string> RestartProcesses { get; set; }
        public List<string> RestartServices { get; set; }
        /// <summary>
        /// May be null; dependency merging skips packages without it.
        /// </summary>
        public Dependencies UpdateDependencies { get; set; }
        public DateTime UpdateDate { get; set; }
        public DateTime InstallDate { get; set; }
        public bool ReplaceUpdater { get; set; }
        public long UpdateSize { get; set; }
        public string Md5Hash { get; set; }
        public string SHA256 { get; set; }
        public bool CumulativePatch { get; set; }
        public string UpdateDescription { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Minimum build plus the list of library dependencies, both compared as build numbers when
    /// merged.
    /// </summary>
    public class Dependencies
    {
        /// <summary>
        /// Empty or null values are ignored when the highest minimum is chosen.
        /// </summary>
        public string MinRequiredDLibBuild {get;set;}
        public List<string> DLibDependencies { get; set; }
    }

    [Serializable]
    public class UpdaterState
    {
        public UpdaterState() { }
        public DateTime LastUpdate { get; set; }
        public int Retries { get; set; }
        public List<string> RestartProcesses { get; set; }
        public List<string> RestartServices { get; set; }
        public bool UpdateInstalled { get; set; }
        public string UpdatePath { get; set; }        
        public  bool Updater { get; set; }
        public string UpdateURL { get; set; }
    }
}
