/*
 * Shared extensions, file names and JSON keys. The Config* values are property names looked up in
 * the embedded configuration, and CurrentVersion is the key in latest.json, which SetLatestVersion
 * also writes literally, so the two must stay in step.
 */
namespace Updater.Library
{
    internal class ConstStrings
    {
        public const string ExeExtension = ".exe";
        public const string LnkExtension = ".lnk";
        public const string CurrentVersion = "currentVersion";
        public const string CurrentVersionFileName = "latest.json";
        public const string PrerequisitesScriptFile = "install_prerequisites.ps1";
        public const string ConfigJsonDownloadBaseUrl = "DownloadBaseUrl";
        public const string ConfigJsonInstallationPath = "InstallationPath";
        public const string ConfigJsonProductName = "ProductName";
        public const string ConfigJsonUpdaterName = "UpdaterName";
        public const string ConfigJsonBranchName = "Branch";
    }
}
