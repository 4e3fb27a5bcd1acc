/*
 * Starts the product executable in a version folder after confirming that the folder and
 * ProductName.exe exist. VersionAlreadyExist is the same check Update uses to decide whether a
 * download is needed.
 */
using System.Diagnostics;
using System.IO;

namespace Updater.Library
{
    public class Launcher
    {
        public static bool ExecuteProcess(string destinationFolder)
        {
            if (ConfigManager.Config == null || string.IsNullOrEmpty(ConfigManager.Config.ProductName))
            {
                return false;
            }

            if (!VersionAlreadyExist(destinationFolder))
            {
                return false;
            }

            string applicationToLaunch = Path.Combine(destinationFolder, ConfigManager.Config.ProductName + ConstStrings.ExeExtension);
            if (!File.Exists(applicationToLaunch))
            {
                Logger.Log("Execute process failed, file " + applicationToLaunch + " does not exist");
                return false;
            }

            // Does not wait for the product to exit, so Update returns right after starting it.
            Process.Start(applicationToLaunch);
            return true;
        }

        internal static bool VersionAlreadyExist(string destinationFolder)
        {
            if (!Directory.Exists(destinationFolder))
            {
                return false;
            }

            // This dereferences Config without a null check, so configuration must already be
            // loaded.
            var appToRun = Path.Combine(destinationFolder, ConfigManager.Config.ProductName + ConstStrings.ExeExtension);
            if (!File.Exists(appToRun))
            {
                Logger.Log("file " + appToRun + " does not exist");
                return false;
            }

            return true;
        }
    }
}
