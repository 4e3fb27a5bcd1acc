/*
 * Extracts the downloaded zip into a version folder and then deletes the zip, returning false if
 * either path is missing or extraction throws.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Updater.Library
{
    public class Unpacker
    {
        public static bool Unzip(string file, string destinationFolder)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                Logger.Log("Unzip: null or not existing file: " + file);
                return false;
            }

            if (destinationFolder == null)
            {
                Logger.Log("Unzip: empty destination folder");
                return false;
            }

            Logger.Log("Unzipping new version in " + destinationFolder + "...");
            try
            {
                // ExtractToDirectory throws when a target file already exists, so any leftover
                // folder for this version is cleared first.
                if (Directory.Exists(destinationFolder))
                {
                    Directory.Delete(destinationFolder, true);
                }

                ZipFile.ExtractToDirectory(file, destinationFolder);
            }
            catch (Exception e)
            {
                Logger.Log($"exception unzipping file {file}: {e.Message}");
                return false;
            }

            // Failing to delete the temporary zip is ignored, since extraction already succeeded.
            try
            {
                File.Delete(file);
            }
            catch (Exception)
            { }

            Logger.Log("Unzip Completed");
            return true;
        }
    }
}
