/*
 * Runs the whole update-and-launch sequence: load the embedded configuration, pick a version
 * (manifest first, else the locally recorded one), then either launch an existing installation of
 * that version or download, unzip, record and prepare it before launching. Each stage returns
 * false early on failure, and download or unzip failures wait for console input so the message
 * stays visible.
 */
using System;
using System.Threading.Tasks;

namespace Updater.Library
{
    internal class AutoUpdaterMain
    {
        public static async Task<bool> Update(Type type, string resourceName)
        {
            if (!await ConfigManager.LoadConfiguration(type.Assembly, resourceName))
            {
                return false;
            }

            // The manifest version wins, and the recorded latest version is only a fallback when
            // the manifest cannot be read, so offline runs reuse the last install.
            var version = await Downloader.GetVersionFromManifest() ?? ConfigManager.GetVersionFromLatestInstalled();

            var destinationFolder = ConfigManager.GetDestinationFolder(version);
            if (destinationFolder == null)
            {
                return false;
            }

            // The desktop shortcut is refreshed on every run against this version folder, even
            // when no download follows.
            ShortcutManager.CreateShortcutToDesktop(destinationFolder);
            if (Launcher.VersionAlreadyExist(destinationFolder))
            {
                Logger.Log($"Found existing installation with version {version}, launching...");
                return Launcher.ExecuteProcess(destinationFolder);
            }

            var tempZipPath = await Downloader.DownloadZip(version);
            if (tempZipPath == null)
            {
                Logger.Log("Download failed, Press any key to close");
                Console.ReadLine();
                return false;
            }

            if (!Unpacker.Unzip(tempZipPath, destinationFolder))
            {
                Logger.Log("Unzip failed, Press any key to close");
                Console.ReadLine();
                return false;
            }

            // Recording the version writes latest.json in the main folder, which
            // DeleteOlderVersions leaves alone because it removes only subdirectories.
            ConfigManager.SetLatestVersion(version);
            ClickOnceUninstaller.Uninstall();
            PrerequisiteChecker.Check(destinationFolder);
            Downloader.DeleteOlderVersions(version);
            return Launcher.ExecuteProcess(destinationFolder);
        }
    }
}
