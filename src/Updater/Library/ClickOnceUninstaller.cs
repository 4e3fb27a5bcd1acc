/*
 * Removes the desktop .appref-ms shortcut named after the configured product, logging and
 * returning false when deletion throws; a missing shortcut counts as success.
 */
using System;
using System.IO;

namespace Updater.Library
{
    internal class ClickOnceUninstaller
    {
        public static bool Uninstall()
        {
            var filename = ConfigManager.Config.ProductName;
            try
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), filename + ".appref-ms");
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e)
            {
                Logger.Log("Error removing old clickonce shortcut " + e.Message);
                return false;
            }

            return true;
        }
    }
}
