/*
 * Drives YceUpdater against a local feed that holds 1.0.0 and 1.1.0 of a one-file app. The tests
 * check update status, silent or shown updates, installation of the newest version, release note
 * display, and behaviour on network errors, timeouts and a feed already in use. A LocalServer
 * serves the temp folder, and note.yaml exists only when a test writes it; otherwise the note
 * download gets 404. Each test's files go under a fresh temp folder, deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using CampaignEditor;
using DorvaNor.Update.Information;
using DorvaNor.Update.SquirrelVersion;
using Squirrel;
using Xunit;

namespace DorvaNor.Update.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A YAML note for 1.1.0 only, with notification on, the header New and no description.
        /// </summary>
        const string Note = "Versions:\n- Version: 1.1.0\n  EnableNotification: true\n  ReleaseDate: 2024-01-02\n  Header: New\n";

        readonly string _temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string _feed;
        readonly LocalServer _server;
        string _shown;

        public UpdaterTests()
        {
            // UpdateManager installs under LocalApplicationData: a fresh folder for each test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_temp, "data"));
            _feed = Path.Combine(_temp, "feed");
            var exe = Path.Combine(_temp, "App.exe");
            Directory.CreateDirectory(_temp);
            File.WriteAllText(exe, "app");
            // Both versions package the same App.exe, whose content is app.
            TestFeed.Make(_feed, new Dictionary<string, string> { { "App.exe", exe } }, "1.0.0", "1.1.0");
            // The update URL is the feed folder path itself; the server supplies note.yaml and the
            // missing/ URL.
            _server = LocalServer.ServeFolder(_temp);
        }

        class VersionManager : IYceVersionManager
        {
            public bool Required { get; set; }

            public bool HasRequireUpdate(IEnumerable<ReleaseEntry> releasesToApply)
            {
                return Required;
            }
        }

        YceUpdater Updater(string updateUrl, bool required = false)
        {
            // Both languages share one URL, and no loggers are passed.
            var client = new ReleaseNoteClient(new HttpClient(), _server.Url + "note.yaml", _server.Url + "note.yaml");
            return new YceUpdater(updateUrl, new VersionManager { Required = required }, "App.exe", new ReleaseNoteManager(client, YceLanguage.English, text => _shown = text));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CheckAndUpdateInstallTheNewestVersionAndShowItsNotes(bool withDialog)
        {
            File.WriteAllText(Path.Combine(_temp, "note.yaml"), Note);
            using (var updater = Updater(_feed))
            {
                // Without a dialog, null is passed as the progress view.
                var info = updater.CheckUpdate(true, 30, withDialog ? ProgressForm.Create("test") : null);
                Assert.Equal(YceUpdateStatus.NotRequiredUpdate, info.Status);
                Assert.Equal("1.1.0", info.FutureReleaseEntryVersion);
                if (withDialog)
                {
                    updater.UpdateProgress(info);
                }
                else
                {
                    updater.UpdateAsync(info);
                    updater.Wait();
                }
                // The newest version is installed into the app-1.1.0 folder under the manager's
                // root folder.
                var installed = Path.Combine(new UpdateManager(_feed).RootAppDirectory, "app-1.1.0", "App.exe");
                Assert.Equal("app", File.ReadAllText(installed));
                // Reads the version from the given exe's path.
                Assert.Equal("1.1.0", updater.CurrentlyInstalledVersion(installed).ToString());
                Assert.StartsWith("2024/01/02  1.1.0  New", _shown);
            }
            // A new updater finds 1.1.0 installed, so nothing is left to apply.
            using (var updater = Updater(_feed))
                Assert.Equal(YceUpdateStatus.NoUpdate, updater.CheckUpdate(true, 30).Status);
        }

        [Fact]
        public void UpdateIsSilentWhileRunningOrAtStartWhenNotRequiredAndWithoutNotes()
        {
            using (var updater = Updater(_feed, required: true))
            {
                // The first argument false makes even a required update silent.
                Assert.True(updater.CheckUpdate(false, 30).IsSilentUpdate);
            }
            using (var updater = Updater(_feed, required: true))
            {
                var info = updater.CheckUpdate(true, 30);
                Assert.Equal(YceUpdateStatus.RequiredUpdate, info.Status);
                // At start, a required update is not silent even with no release note.
                Assert.False(info.IsSilentUpdate);
            }
            using (var updater = Updater(_feed))
                Assert.True(updater.CheckUpdate(true, 30).IsSilentUpdate);
            File.WriteAllText(Path.Combine(_temp, "note.yaml"), Note);
            using (var updater = Updater(_feed))
                Assert.False(updater.CheckUpdate(true, 30).IsSilentUpdate);
        }

        [Fact]
        public void CheckIsUnknownOnAWebErrorOrTimeoutAndNoUpdateWhileLocked()
        {
            // A feed URL that returns 404 gives Unknown.
            using (var updater = Updater(_server.Url + "missing/"))
                Assert.Equal(YceUpdateStatus.Unknown, updater.CheckUpdate(true, 30).Status);

            // The listener accepts connections but never answers, so only the short timeout of 1
            // ends the check.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (var updater = Updater($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/"))
                Assert.Equal(YceUpdateStatus.Unknown, updater.CheckUpdate(true, 1).Status);
            silent.Stop();

            using (var holder = new UpdateManager(_feed))
            using (var updater = Updater(_feed))
            {
                // The holder keeps its manager open after checking; a second updater then reports
                // NoUpdate instead of failing.
                holder.CheckForUpdate().Wait();
                Assert.Equal(YceUpdateStatus.NoUpdate, updater.CheckUpdate(true, 30).Status);
            }
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_temp, true);
        }
    }
}
