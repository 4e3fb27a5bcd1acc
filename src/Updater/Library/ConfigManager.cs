/*
 * Holds the configuration read from an embedded JSON resource and derives the URLs and folder
 * paths the updater uses from it. LoadConfiguration must run first, because the other members read
 * the static Config and several dereference it without a null check. Values are pulled out with a
 * regular expression rather than a JSON parser, so only flat string properties are read. It also
 * reads and writes latest.json in the product's main folder, which records the last installed
 * version.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Updater.Library
{
    class ConfigManager
    {
        /// <summary>
        /// Set by LoadConfiguration, and null after a failed load.
        /// </summary>
        public static ConfigModel Config { get; set; }

        public static string GetManifestUrl()
        {
            if (Config == null || string.IsNullOrEmpty(Config.DownloadBaseUrl))
            {
                Logger.Log("GetManifestUrl, unable to find configuration");
                return null;
            }

            // The Unix-seconds query value changes every second, so each manifest request has a
            // fresh URL and caches along the way cannot return an old manifest.
            var epoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            return $"{Config.DownloadBaseUrl}{Config.Branch}/manifest.json?date={epoch}";
        }

        public static string GetVersionUrl(string version)
        {
            if (Config == null || string.IsNullOrEmpty(Config.DownloadBaseUrl))
            {
                Logger.Log("GetVersionUrl, unable to find configuration");
                return null;
            }

            // No separator is added after DownloadBaseUrl, so it must end with one; e.g. base
            // "B/", branch "main", product "App", version "1.2" gives
            // "B/main/releases/App_v1.2.zip".
            return Config.DownloadBaseUrl + Config.Branch + "/releases/" + Config.ProductName + "_v" + version + ".zip";
        }

        public static string GetDestinationMainFolder()
        {
            if (Config == null)
            {
                Logger.Log("GetDestinationFolder: Config not found");
                return null;
            }

            // Falls back to the machine-wide application data folder when InstallationPath is
            // absent; the product name is always appended, so this main folder holds the version
            // folders and latest.json.
            return Path.Combine(!string.IsNullOrEmpty(Config.InstallationPath) ? Config.InstallationPath : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Config.ProductName);
        }

        public static string GetDestinationFolder(string version)
        {
            return Path.Combine(GetDestinationMainFolder(), GetFolderNameFromVersion(version));
        }

        public static string GetFolderNameFromVersion(string version)
        {
            // e.g. product "App" and version "1.2" give "App_v1.2", the same stem as the release
            // zip name.
            return Config.ProductName + "_v" + version;
        }

        public static string GetCurrentVersionFileFullname(string destinationFolder)
        {
            return Path.Combine(destinationFolder, ConstStrings.CurrentVersionFileName);
        }

        public static async Task<bool> LoadConfiguration(Assembly assembly, string resourceName)
        {
            Logger.Log("////////////////////////////////////////////////////");
            Logger.Log("//               MagoWebInstaller                 //");
            Logger.Log("////////////////////////////////////////////////////");

            Logger.Log("");
            Logger.Log("Loading configuration...");
            try
            {
                string res;

                // GetManifestResourceStream returns null for an unknown resource name, the
                // StreamReader constructor then throws, and the catch reports failure.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                using (var reader = new StreamReader(stream))
                {
                    res = await reader.ReadToEndAsync();
                }

                Config = GetConfigFromJson(res);
            }
            catch (Exception e)
            {
                Logger.Log("LoadConfiguration exception " + e.Message);
                return false;
            }
            // True only when every required key was found.
            return Config != null;
        }

        public static string GetVersionFromLatestInstalled()
        {
            var filename = GetCurrentVersionFileFullname(GetDestinationMainFolder());
            if (!File.Exists(filename))
            {
                return null;
            }

            var version = GetSingleJsonValue(File.ReadAllText(filename), ConstStrings.CurrentVersion);
            // A stored value containing a directory part is rejected as null, so the version
            // cannot point the destination outside the main folder.
            return version == Path.GetFileName(version) ? version : null;
        }

        private static ConfigModel GetConfigFromJson(string res)
        {
            if (string.IsNullOrEmpty(res))
            {
                return null;
            }

            var downloadBaseUrl = GetSingleJsonValue(res, ConstStrings.ConfigJsonDownloadBaseUrl);
            var installationPath = GetSingleJsonValue(res, ConstStrings.ConfigJsonInstallationPath);
            var productName = GetSingleJsonValue(res, ConstStrings.ConfigJsonProductName);
            var updaterName = GetSingleJsonValue(res, ConstStrings.ConfigJsonUpdaterName);
            var branchName = GetSingleJsonValue(res, ConstStrings.ConfigJsonBranchName);

            // InstallationPath is the only optional key; missing keys come back as empty strings,
            // not null, which IsNullOrEmpty covers.
            if (string.IsNullOrEmpty(downloadBaseUrl) || string.IsNullOrEmpty(productName) || string.IsNullOrEmpty(updaterName) || string.IsNullOrEmpty(branchName))
            {
                Logger.Log("Unable to load configuration");
                return null;
            }

            return new ConfigModel() { DownloadBaseUrl = downloadBaseUrl, InstallationPath = installationPath, ProductName = productName, UpdaterName = updaterName, Branch = branchName };
        }

        private static string GetSingleJsonValue(string json, string variable)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            // Matches "key": "value" with any whitespace around the colon and captures up to the
            // next quote; e.g. for key Branch, {"Branch" : "main"} captures main, while non-string
            // values and "" do not match.
            string pattern = $"\"{variable}\"\\s*:\\s*\"([^\"]+)\"";

            // A failed match yields an empty string, not null.
            return Regex.Match(json, pattern).Groups[1].Value;
        }

        internal static void SetLatestVersion(string version)
        {
            var filename = GetCurrentVersionFileFullname(GetDestinationMainFolder());
            try
            {
                // Written in the same flat shape GetSingleJsonValue reads back, with the literal
                // key matching ConstStrings.CurrentVersion.
                var text = "{\r\n"
                                  + "    \"currentVersion\":  \"" + version + "\"\r\n"
                               + "}\r\n";

                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                File.WriteAllText(filename, text);
            }
            catch (Exception e)
            {
                Logger.Log("SetLatestVersion exception " + e.Message);
            }

            try
            {
                // Grants the Everyone SID full control of latest.json so any account can replace
                // it later; this runs even if the write failed, and then only logs.
                var fs = new FileSecurity();
                var rule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow);
                fs.AddAccessRule(rule);
                File.SetAccessControl(filename, fs);
            }
            catch (Exception e)
            {
                Logger.Log($"Setting permissions for file {filename}  exception {e.Message}");
            }
        }
    }
}
