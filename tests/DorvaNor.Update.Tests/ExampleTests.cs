/*
 * Runs the built example exe as a separate process, as an installed app would be run. Each test
 * copies the exe and its DLLs into a temp folder and writes a config file beside them. It then
 * runs the exe with Squirrel arguments or none, and checks the files, registry keys and console
 * output that result. HOME points into the temp folder, so shortcuts, data and registry stay
 * inside it, and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DorvaNor.Update.Tests
{
    /// <summary>
    /// The example program run as its users run it, with HOME and the current folder (the Start Menu under Mono) in a temp folder.
    /// </summary>
    public class ExampleTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own random folder.
        /// </summary>
        readonly string _temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string _app;

        public ExampleTests()
        {
            _app = Path.Combine(_temp, "app");
            Directory.CreateDirectory(_app);
            // Only DLLs and the example exe are copied; the tests write the config themselves.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("UpdaterExample.exe")))
                File.Copy(file, Path.Combine(_app, Path.GetFileName(file)));
        }

        string Home => Path.Combine(_temp, "home");

        void Configure(string updateUrl)
        {
            // .NET reads UpdaterExample.exe.config beside the exe as its app settings. The release
            // note URLs are formed from the update URL, and the language is fixed to English.
            File.WriteAllText(Path.Combine(_app, "UpdaterExample.exe.config"), $@"<configuration><appSettings>
<add key=""UpdateUrl"" value=""{updateUrl}"" /><add key=""ReleaseNoteJapaneseUrl"" value=""{updateUrl}ja.yaml"" />
<add key=""ReleaseNoteEnglishUrl"" value=""{updateUrl}en.yaml"" /><add key=""Language"" value=""English"" /><add key=""LogFolder"" value=""Logs"" />
</appSettings></configuration>");
        }

        /// <summary>Output until every process that holds it has ended, a restarted app's included.</summary>
        string Run(string arguments)
        {
            var start = new ProcessStartInfo(Path.Combine(_app, "UpdaterExample.exe"), arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = _temp };
            // Mono derives the user's folders and registry location from HOME.
            start.EnvironmentVariables["HOME"] = Home;
            // UpdaterTests sets XDG_DATA_HOME in this test process, and a child inherits it, so it
            // is removed to keep data under HOME/.local/share.
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (var process = Process.Start(start))
            {
                // ReadToEnd completes only when every process holding the pipe has closed it,
                // which includes a restarted copy.
                var output = process.StandardOutput.ReadToEndAsync();
                // Fails after 60 seconds instead of hanging the run.
                Assert.True(output.Wait(60000));
                return output.Result;
            }
        }

        [Fact]
        public void InstallMakesShortcutsLogLinkAndIdThatUninstallRemoves()
        {
            Configure("http://127.0.0.1/");
            var company = Path.Combine(_temp, "Programs", "DorvaNor");
            var links = new[] { Path.Combine(company, "UpdaterExample.lnk"), Path.Combine(company, "Log.lnk"), Path.Combine(Home, "Desktop", "UpdaterExample.lnk") };
            // Mono keeps the registry as folders under HOME with lower-cased key names, storing
            // values in values.xml.
            var key = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "dorvanor", "campaigneditor");
            var data = Path.Combine(Home, ".local", "share", "DorvaNor", "UpdaterExample");

            Run("--squirrel-install 1.0.0");
            Assert.All(links, link => Assert.True(File.Exists(link), link));
            // A braced GUID: 36 characters of lower-case hex and hyphens.
            var id = Regex.Match(File.ReadAllText(Path.Combine(key, "values.xml")), @"\{[0-9a-f-]{36}\}").Value;
            Assert.NotEmpty(id);
            // A second install must keep the id written by the first.
            Run("--squirrel-install 1.0.0");
            Assert.Contains(id, File.ReadAllText(Path.Combine(key, "values.xml")));

            // The folder is created so the uninstall callback has something to delete.
            Directory.CreateDirectory(data);
            Run("--squirrel-uninstall 1.0.0");
            Assert.All(links, link => Assert.False(File.Exists(link), link));
            Assert.False(Directory.Exists(company));
            Assert.False(Directory.Exists(data));
            Assert.False(Directory.Exists(key));
        }

        [Fact]
        public void WithoutArgumentsItUpdatesAndRestartsTheNewVersion()
        {
            var feed = Path.Combine(_temp, "feed");
            using (var server = LocalServer.ServeFolder(feed))
            {
                Configure(server.Url);
                // The feed holds a 1.1.0 package made from the app's own files.
                TestFeed.Make(feed, Directory.GetFiles(_app).ToDictionary(Path.GetFileName), "1.1.0");

                // With no arguments the exe checks, updates and restarts, and the output covers
                // both processes.
                var output = Run("");

                Assert.Contains("Status: NotRequiredUpdate", output);
                // What the exe restarted from app-1.1.0 printed.
                Assert.Contains("CurrentlyInstalledVersion: 1.1.0", output);
                // Printed by the restarted exe, which finds nothing newer on the feed.
                Assert.Contains("Status: NoUpdate", output);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_temp, true);
        }
    }
}
