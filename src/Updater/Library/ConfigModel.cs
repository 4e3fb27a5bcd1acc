/*
 * Plain holder for the five string settings parsed by ConfigManager; only InstallationPath may be
 * empty.
 */
namespace Updater.Library
{
    public class ConfigModel
    {
        public string DownloadBaseUrl { get; set; }
        public string ProductName { get; set; }
        public string InstallationPath { get; set; }
        public string UpdaterName { get; set; }
        public string Branch { get; set; }
    }
}
