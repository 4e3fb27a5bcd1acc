/*
 * Drives the updater end to end against a local HTTP server on a fixed port that serves a manifest
 * and, optionally, a zipped release, while the install folder, desktop folder and console are
 * redirected into the test's working directory. Each test builds its starting state with Installed
 * and Serve, calls Update, then checks the version folders, the recorded-version file, desktop
 * shortcuts and captured output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Updater.Library;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests
{
    public class UpdaterTests : IDisposable
    {
        private const string SiteConfig = "Updater.Tests.Site.Config.json";
        private static readonly string MainFolder = Path.Combine("TestInstall", "MagoWeb");
        private static readonly string Desktop = Path.GetFullPath("Desktop");
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly StringWriter _output = new StringWriter();
        private HttpListener _listener;

        public UpdaterTests()
        {
            // Points desktop lookups at a local folder so shortcut files land where the tests can
            // inspect them.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            // An empty reader makes any console read hit end of input at once instead of waiting
            // for a keypress.
            Console.SetIn(new StringReader(""));
            // Captured output lets tests look for messages such as "Download failed".
            Console.SetOut(_output);
            if (Directory.Exists("TestInstall"))
            {
                Directory.Delete("TestInstall", true);
            }
            Directory.CreateDirectory(MainFolder);
        }

        /// <summary>
        /// Closing the listener stops its serving loop and frees the port for the next test's
        /// listener.
        /// </summary>
        public void Dispose()
        {
            _listener?.Close();
        }

        /// <summary>
        /// Keys are request paths, so a release exists only when withRelease is set; for version
        /// 2.0 that is "/stable/releases/MagoWeb_v2.0.zip". Any other path gets a 404 with an empty
        /// body.
        /// </summary>
        private void Serve(string version, bool withRelease)
        {
            _files["/stable/manifest.json"] = Encoding.UTF8.GetBytes("{\"version\": \"" + version + "\"}");
            if (withRelease)
            {
                _files["/stable/releases/MagoWeb_v" + version + ".zip"] = Release();
            }

            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:8091/");
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    context.Response.StatusCode = _files.TryGetValue(context.Request.Url.AbsolutePath, out var body) ? 200 : 404;
                    context.Response.ContentLength64 = body?.Length ?? 0;
                    context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
                    context.Response.Close();
                }
            });
        }

        private static byte[] Release()
        {
            var stream = new MemoryStream();
            // The archive leaves the stream open, and ToArray runs only after the archive is
            // disposed, once every entry has been written.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                zip.CreateEntryFromFile("MagoWeb.exe", "MagoWeb.exe");
                using (var writer = new StreamWriter(zip.CreateEntry(ConstStrings.PrerequisitesScriptFile).Open()))
                {
                    // Writes ran.txt next to the script itself, so its presence in the version
                    // folder shows the script ran there.
                    writer.Write("Set-Content \"$PSScriptRoot/ran.txt\" ok");
                }
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Fakes a prior install: a version folder holding the executable and a recorded-version
        /// file naming it.
        /// </summary>
        private static void Installed(string version)
        {
            File.Copy("MagoWeb.exe", Path.Combine(Directory.CreateDirectory(Folder(version)).FullName, "MagoWeb.exe"));
            File.WriteAllText(LatestJson, "{ \"currentVersion\": \"" + version + "\" }");
        }

        private static string Folder(string version)
        {
            return Path.Combine(MainFolder, "MagoWeb_v" + version);
        }

        private static string LatestJson => Path.Combine(MainFolder, ConstStrings.CurrentVersionFileName);

        /// <summary>
        /// The configuration named by SiteConfig is read through this test assembly, as the direct
        /// LoadConfiguration call below also does.
        /// </summary>
        private Task<bool> Update()
        {
            return AutoUpdaterMain.Update(GetType(), SiteConfig);
        }

        [Fact]
        public async Task StopsWithoutItsConfiguration()
        {
            Assert.False(await AutoUpdaterMain.Update(GetType(), "Updater.Tests.Missing.json"));
            Assert.False(await AutoUpdaterMain.Update(GetType(), "Updater.Tests.Incomplete.Config.json"));
        }

        [Fact]
        public async Task FirstRunInstallsRecordsAndLaunches()
        {
            Directory.CreateDirectory(Desktop);
            // A pre-existing appref-ms shortcut is expected to be removed and replaced by a .lnk.
            File.WriteAllText(Path.Combine(Desktop, "MagoWeb.appref-ms"), "");
            Serve("1.0", true);

            Assert.True(await Update());
            Assert.True(File.Exists(Path.Combine(Folder("1.0"), "MagoWeb.exe")));
            Assert.True(File.Exists(Path.Combine(Folder("1.0"), "ran.txt")));
            Assert.Contains("\"1.0\"", File.ReadAllText(LatestJson));
            Assert.True(File.Exists(Path.Combine(Desktop, "MagoWeb.lnk")));
            Assert.False(File.Exists(Path.Combine(Desktop, "MagoWeb.appref-ms")));
        }

        [Fact]
        public async Task InstalledVersionLaunchesWithoutDownload()
        {
            Installed("1.0");
            Serve("1.0", false);
            Assert.True(await Update());
        }

        [Fact]
        public async Task NewerVersionReplacesOlder()
        {
            Installed("1.0");
            Serve("2.0", true);

            Assert.True(await Update());
            Assert.True(File.Exists(Path.Combine(Folder("2.0"), "MagoWeb.exe")));
            Assert.False(Directory.Exists(Folder("1.0")));
            Assert.Contains("\"2.0\"", File.ReadAllText(LatestJson));
        }

        [Fact]
        public async Task SiteDownLaunchesRecordedVersion()
        {
            Installed("1.0");
            // No server is listening yet, so the site is unreachable; the recorded version is
            // still expected to launch.
            Assert.True(await Update());

            Serve("", false);
            Assert.True(await Update());
        }

        [Fact]
        public async Task RecordedVersionStaysInsideItsFolder()
        {
            Installed("1.0");
            // The second call records a version whose folder resolves to TestInstall/Elsewhere,
            // outside MainFolder; Update is expected to refuse it.
            Installed("1.0/../../Elsewhere");
            Assert.False(await Update());
        }

        [Fact]
        public async Task MissingReleaseStopsWithoutChange()
        {
            Installed("1.0");
            Serve("2.0", false);

            Assert.False(await Update());
            Assert.Contains("Download failed", _output.ToString());
            Assert.Contains("\"1.0\"", File.ReadAllText(LatestJson));
            Assert.True(Directory.Exists(Folder("1.0")));
        }

        [Fact]
        public async Task PrerequisitesScriptExitCodeDecides()
        {
            // Configuration is loaded first, before any Check call.
            await ConfigManager.LoadConfiguration(GetType().Assembly, SiteConfig);
            var folder = Directory.CreateDirectory(Folder("1.0")).FullName;
            // With no script in the folder, the check is expected to fail.
            Assert.False(PrerequisiteChecker.Check(folder));

            File.WriteAllText(Path.Combine(folder, ConstStrings.PrerequisitesScriptFile), "exit 0");
            Assert.True(PrerequisiteChecker.Check(folder));

            File.WriteAllText(Path.Combine(folder, ConstStrings.PrerequisitesScriptFile), "exit 1");
            Assert.False(PrerequisiteChecker.Check(folder));

            var path = Environment.GetEnvironmentVariable("PATH");
            // With PATH emptied, no script host can be found, so the check fails; the finally
            // block restores PATH for later tests.
            Environment.SetEnvironmentVariable("PATH", "");
            try
            {
                Assert.False(PrerequisiteChecker.Check(folder));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
