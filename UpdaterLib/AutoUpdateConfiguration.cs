/*
 * Holds the auto-update settings that Operations reads and writes as XML through XmlSerializer, so
 * every public read/write property becomes an element of the config file. Besides the settings, it
 * builds the update-info location from the repository and file name. It also reads the product
 * code and build number out of XML files under Configuration.HomeFolder by XPath. Those reads
 * return an empty string instead of throwing when a file or node is missing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Logger;

namespace UpdaterLib
{
    public class AutoUpdateConfiguration
    {
        public string PatchRepository { get; set; }
        public string UpdateInfoFile { get; set; }
        public bool CheckUpdatesAutomatically { get; set; }
        public UpdateInterval Interval { get; set; }
        public bool InstallUpdatesAutomatically { get; set; }
        public bool OnlyNotify { get; set; }        
        public bool ShowMessagesInTheApplication { get; set; }                
        public bool SendAlertsToAdministrator { get; set; }
        public bool UpdatesInstalled { get; set; }
        public bool UseProxy { get; set; }
        public string ProxyHost { get; set; }
        public int ProxyPort { get; set; }
        public bool ProxyAuthentication { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        public string ProductCodeFile { get; set; }
        public string ProductCodeXPath { get; set; }
        public string BuildNumberFile { get; set; }
        public string BuildNumberXPath { get; set; }
        public string UpdatesNotificationServerName { get; set; }
        public string UpdatesNotificationServerPort { get; set; }
        public string UpdatesNotificationEmailFrom { get; set; }
        public string UpdatesNotificationSenderName { get; set; }
        public string UpdatesNotificationEmailTo { get; set; }

        public string UpdateInfoDownloadURL()
        {
            return Path.Combine(PatchRepository, UpdateInfoFile);
        }

        public string GetProductCode()
        {
            // Leading backslashes are stripped, and the property itself is rewritten. Path.Combine
            // treats a name starting with \ as rooted and would then drop HomeFolder, so
            // \Data\p.xml would resolve to the drive root instead of HomeFolder\Data\p.xml.
            if (ProductCodeFile.StartsWith("\\"))
            {
                ProductCodeFile = ProductCodeFile.TrimStart('\\');
            }

            return GetTextAtNode(Path.Combine(Configuration.HomeFolder, ProductCodeFile), ProductCodeXPath);
        }

        public string GetBuildNumber()
        {
            // Same trimming as in GetProductCode, for the same Path.Combine reason.
            if (BuildNumberFile.StartsWith("\\"))
            {
                BuildNumberFile = BuildNumberFile.TrimStart('\\');
            }

            return GetTextAtNode(Path.Combine(Configuration.HomeFolder, BuildNumberFile), BuildNumberXPath);
        }

        private string GetTextAtNode(string xmlFile,string xpath)
        {
            string result = string.Empty;

            try
            {
                if(File.Exists(xmlFile))
                {
                    XmlDocument configDoc = new XmlDocument();
                    // With no resolver, loading doesn't fetch external DTDs or entities referenced
                    // by the file.
                    configDoc.XmlResolver = null;
                    configDoc.Load(xmlFile);
                    // When the XPath matches nothing, SelectSingleNode returns null and reading
                    // InnerText throws; the catch below logs it and the empty string is returned.
                    result =  configDoc.SelectSingleNode(xpath).InnerText;
                }
                else
                {
                    LANDETROLog.LogWarning("Expected file {0} does not exist.", xmlFile);
                }
            }
            catch (Exception e)
            {
                LANDETROLog.LogWarning("Unable to obtain value at path {0} in file {1}. Error message: {2}", xpath,xmlFile,e.Message);
            }            

            return result;
        }

        /// <summary>
        /// XmlSerializer writes the member name, Daily or Weekly, as the element text.
        /// </summary>
        public enum UpdateInterval
        {
            Daily,
            Weekly,
        }
    }
}
