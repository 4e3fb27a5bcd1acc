/*
 * Fetches the manifest to learn the required version, streams the release zip to a temporary file
 * with console progress, and removes installed version folders other than the current one.
 * Downloader keeps one shared HttpClient for the manifest, while each HttpDownload creates its own
 * client with a one-day timeout for the zip and disposes it with the instance. HttpDownload reads
 * the body in 8 KB chunks and raises ProgressChanged every 100 reads and once at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Updater.Library
{
    public class Downloader
    {
        /// <summary>
        /// Captures the string value of the first "version" property in the manifest.
        /// </summary>
        const string jsonFindRegex = "\"version\"\\s*:\\s*\"([^\"]+)\"";
        private static readonly HttpClient _client;

        static Downloader()
        {
            _client = new HttpClient();
            // No-cache asks caches to revalidate, alongside the changing date parameter in the
            // manifest URL.
            _client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue()
            {
                NoCache = true,
            };
        }

        public static async Task<string> GetVersionFromManifest()
        {
            Logger.Log("Checking for updates...");

            try
            {
                var url = ConfigManager.GetManifestUrl();
                if (url == null)
                {
                    Logger.Log("GetVersionFromManifest, unable to find configuration");
                    return null;
                }

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                var response = await _client.SendAsync(request);
                // Non-success statuses throw here and end up in the catch, so the caller sees null
                // just as for network errors.
                response.EnsureSuccessStatusCode();

                return GetVersionFromJson(await response.Content.ReadAsStringAsync());
            }
            catch (Exception e)
            {
                Logger.Log("Unable to retrieve needed version from manifest, exception: " + e.Message);
                return null;
            }
        }

        private static string GetVersionFromJson(string res)
        {
            var result = Regex.Match(res, jsonFindRegex).Groups[1].Value;
            // An empty match becomes null so Update's fallback to the installed version applies.
            return string.IsNullOrEmpty(result) ? null : result;
        }

        public static async Task<string> DownloadZip(string version)
        {
            Logger.Log($"Found new version {version}, downloading now...");

            var url = ConfigManager.GetVersionUrl(version);
            if (url == null)
            {
                return null;
            }

            // GetTempFileName creates an empty, uniquely named file; the download overwrites it
            // and Unpacker deletes it after extraction.
            string destinationFilePath = Path.GetTempFileName();

            using (var httpDownload = new HttpDownload(url, destinationFilePath))
            {
                httpDownload.ProgressChanged += (totalFileSize, totalBytesDownloaded, progressPercentage) =>
                {
                    // WriteLine moves to the next line, so restoring the saved cursor makes each
                    // progress line overwrite the previous one.
                    var cursorLeft = Console.CursorLeft;
                    var cursorTop = Console.CursorTop;
                    Logger.Log(string.Format("{0}% ({1}/{2})", progressPercentage, totalBytesDownloaded, totalFileSize));
                    Console.SetCursorPosition(cursorLeft, cursorTop);
                };
                // Returning inside the using still disposes the download's HttpClient.
                if (!await httpDownload.StartDownload())
                {
                    return null;
                }
            }

            Logger.Log("---------  Download completed -----------");

            return destinationFilePath;
        }

        public static bool DeleteOlderVersions(string version)
        {
            var versionFolder = ConfigManager.GetDestinationFolder(version);
            // Any other subfolder of the main folder, compared case-insensitively with the current
            // version's path, is selected; the query is enumerated again by Count and by the loop.
            var foldersToDelete = Directory.EnumerateDirectories(ConfigManager.GetDestinationMainFolder()).Where(c => string.Compare(versionFolder, c, StringComparison.InvariantCultureIgnoreCase) != 0);
            if (foldersToDelete.Count() <= 0)
            {
                Logger.Log("No older version found");
                return true;
            }

            Logger.Log("Cleaning older versions");
            foreach (var item in foldersToDelete)
            {
                // A failed deletion only makes DeleteFolder return false, so the method still
                // reports true.
                DeleteFolder(item);
            }
            Logger.Log("Cleaning complete");
            return true;
        }

        static bool DeleteFolder(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class HttpDownload : IDisposable
    {
        private readonly string _downloadUrl;
        private readonly string _destinationFilePath;
        private HttpClient _httpClient;
        public event ProgressChangedHandler ProgressChanged;
        /// <summary>
        /// totalFileSize is nullable in the signature but always has a value here, because
        /// StartDownload refuses responses without a positive Content-Length.
        /// </summary>
        public delegate void ProgressChangedHandler(long? totalFileSize, long totalBytesDownloaded, double progressPercentage);

        public HttpDownload(string downloadUrl, string destinationFilePath)
        {
            _downloadUrl = downloadUrl;
            _destinationFilePath = destinationFilePath;
        }

        public async Task<bool> StartDownload()
        {
            // A one-day timeout replaces HttpClient's default of 100 seconds, which applies to the
            // whole transfer and would cut off long downloads.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromDays(1) };
            _httpClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue()
            {
                NoCache = true,
                NoStore = true
            };

            try
            {
                // ResponseHeadersRead completes once headers arrive, so the body is streamed to
                // disk instead of buffered in memory.
                using (var response = await _httpClient.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();

                    var totalBytes = response.Content.Headers.ContentLength;

                    // Without a positive Content-Length no percentage can be computed, so the
                    // download counts as failed.
                    if (!totalBytes.HasValue || totalBytes <= 0)
                        return false;

                    using (var contentStream = await response.Content.ReadAsStreamAsync())
                    {
                        await ProcessContentStream(totalBytes.Value, contentStream);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("StartDownload exception: " + e.Message);
                return false;
            }
            return true;
        }

        private async Task ProcessContentStream(long totalDownloadSize, Stream contentStream)
        {
            var totalBytesRead = 0L;
            var readCount = 0L;
            var buffer = new byte[8192];
            var moreToRead = true;

            using (FileStream fileStream = new FileStream(_destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                do
                {
                    var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length);

                    // End of stream: report the final total and let continue reach the while
                    // check, which now ends the loop.
                    if (bytesRead == 0)
                    {
                        moreToRead = false;
                        TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                        continue;
                    }

                    await fileStream.WriteAsync(buffer, 0, bytesRead);

                    totalBytesRead += bytesRead;
                    readCount += 1;

                    // Throttles events to every 100 reads, about 800 KB when reads fill the
                    // 8192-byte buffer.
                    if (readCount % 100 == 0)
                        TriggerProgressChanged(totalDownloadSize, totalBytesRead);

                } while (moreToRead);
            }
        }

        private void TriggerProgressChanged(long totalDownloadSize, long totalBytesRead)
        {
            // e.g. 1,500,000 of 3,000,000 bytes gives 50; results are rounded to two decimals.
            var progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize * 100, 2);
            ProgressChanged?.Invoke(totalDownloadSize, totalBytesRead, progressPercentage);
        }

        public void Dispose()
        {
            // Null when StartDownload was never called.
            _httpClient?.Dispose();
        }
    }
}
