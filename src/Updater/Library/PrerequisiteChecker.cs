/*
 * Runs the release's install_prerequisites.ps1, if present, in an elevated PowerShell and waits
 * for it, counting exit code zero as success. A missing script, a thrown start error or a nonzero
 * exit yields false, a result Update does not check.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Updater.Library
{
    public class PrerequisiteChecker
    {
        public static bool Check(string destinationFolder)
        {
            if (ConfigManager.Config == null || string.IsNullOrEmpty(ConfigManager.Config.ProductName))
            {
                return false;
            }

            string prerequisites = Path.Combine(destinationFolder, ConstStrings.PrerequisitesScriptFile);
            if (!File.Exists(prerequisites))
            {
                Logger.Log("no prerequisite file found, file " + prerequisites);
                return false;
            }

            try
            {
                // The runas verb needs UseShellExecute and raises an elevation prompt; cancelling
                // it throws and is caught. Bypass lets the script run whatever the machine's
                // execution policy is.
                var proc = Process.Start(new ProcessStartInfo("powershell.exe", " -ExecutionPolicy Bypass -File \"" + prerequisites + "\"")
                {
                    UseShellExecute = true,
                    Verb = "runas",
                });
                proc.WaitForExit();
                return proc.ExitCode == 0;
            }
            catch (Exception e)
            {
                Logger.Log("Prerequisites check exception " + e.Message);
                return false;
            }
        }

    }
}
