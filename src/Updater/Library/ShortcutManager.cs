/*
 * Creates or overwrites a desktop shortcut named after the product through the Windows Script Host
 * COM library. The shortcut targets UpdaterName.exe inside the version folder, with that folder as
 * working directory, and takes its icon from the product executable.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;

namespace Updater.Library
{
    internal class ShortcutManager
    {
        public static void CreateShortcutToDesktop(string destinationFolder)
        {
            var shortcutLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ConfigManager.Config.ProductName + ConstStrings.LnkExtension);
            var targetPath = Path.Combine(destinationFolder, ConfigManager.Config.UpdaterName + ConstStrings.ExeExtension);
            var iconLocation = Path.Combine(destinationFolder, ConfigManager.Config.ProductName + ConstStrings.ExeExtension);
            var shell = new WshShell();

            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutLocation);
            shortcut.Description = ConfigManager.Config.ProductName;
            shortcut.WorkingDirectory = destinationFolder;
            shortcut.TargetPath = targetPath;
            shortcut.IconLocation = iconLocation;
            shortcut.Save();
        }
    }
}
