// Stand-in for Squirrel.Windows (no registry serves it here): only what src/ calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using NuGet;

namespace Squirrel
{
    /// <summary>
    /// Reads a feed (a folder or an http URL holding RELEASES and its .nupkg files) and installs its
    /// releases into RootAppDirectory/app-{version}.
    /// </summary>
    public class UpdateManager : IDisposable
    {
        /// <summary>
        /// Reads the feed's RELEASES text, picks the entries newer than those recorded in
        /// packages/RELEASES, copies their packages into the packages folder and unpacks the newest
        /// one. CheckForUpdate, DownloadReleases and ApplyReleases each take the lock file first,
        /// and it stays held until Dispose. The shortcut and restart methods work without the lock.
        /// </summary>
        private readonly string _urlOrPath;
        private FileStream _lockFile;

        public UpdateManager(string urlOrPath)
        {
            _urlOrPath = urlOrPath;
        }

        /// <summary>The entry assembly's name; a test runner has none, so a fixed name stands in.</summary>
        public string ApplicationName => Assembly.GetEntryAssembly()?.GetName().Name ?? "SquirrelApp";

        public string RootAppDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationName);

        private string PackagesDirectory => Path.Combine(RootAppDirectory, "packages");

        private bool IsHttp => _urlOrPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || _urlOrPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        public SemanticVersion CurrentlyInstalledVersion(string executable = null)
        {
            executable = executable ?? Assembly.GetEntryAssembly()?.Location;
            if (executable == null)
                return null;
            var folder = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(executable)));
            return folder.StartsWith("app-") && SemanticVersion.TryParse(folder.Substring(4), out var version) ? version : null;
        }

        /// <param name="ignoreDeltaUpdates">There are no delta packages in this stand-in, so it changes nothing.</param>
        public Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false, Action<int> progress = null)
        {
            return Task.Run(() =>
            {
                AcquireLock();
                progress?.Invoke(0);
                var feed = ReleaseEntry.ParseReleaseFile(Encoding.UTF8.GetString(ReadFromFeed("RELEASES")));
                progress?.Invoke(50);
                var installedReleases = Path.Combine(PackagesDirectory, "RELEASES");
                var installed = File.Exists(installedReleases)
                    ? ReleaseEntry.ParseReleaseFile(File.ReadAllText(installedReleases)).Max(entry => entry.Version)
                    : null;
                var info = new UpdateInfo
                {
                    ReleasesToApply = feed.Where(entry => installed == null || entry.Version > installed).OrderBy(entry => entry.Version).ToList(),
                    FutureReleaseEntry = feed.OrderByDescending(entry => entry.Version).FirstOrDefault(),
                };
                progress?.Invoke(100);
                return info;
            });
        }

        public Task DownloadReleases(IEnumerable<ReleaseEntry> releases, Action<int> progress = null)
        {
            return Task.Run(() =>
            {
                AcquireLock();
                Directory.CreateDirectory(PackagesDirectory);
                var list = releases.ToList();
                for (var i = 0; i < list.Count; i++)
                {
                    // The package is written exactly as it is read. Nothing checks it against the
                    // SHA1 or size on its RELEASES line, unlike Squirrel.Windows, which verifies a
                    // downloaded package against them.
                    File.WriteAllBytes(Path.Combine(PackagesDirectory, list[i].Filename), ReadFromFeed(list[i].Filename));
                    progress?.Invoke((i + 1) * 100 / list.Count);
                }
            });
        }

        /// <summary>
        /// Extracts the newest package's lib/{framework}/ files into app-{version} and returns that folder.
        /// </summary>
        public Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null)
        {
            return Task.Run(() =>
            {
                AcquireLock();
                progress?.Invoke(0);
                var newest = updateInfo.ReleasesToApply.OrderBy(entry => entry.Version).Last();
                var appDirectory = Path.Combine(RootAppDirectory, "app-" + newest.Version);
                using (var package = ZipFile.OpenRead(Path.Combine(PackagesDirectory, newest.Filename)))
                {
                    foreach (var entry in package.Entries)
                    {
                        var parts = entry.FullName.Split('/', '\\');
                        if (parts.Length < 3 || parts[0] != "lib" || entry.Name.Length == 0)
                            continue;
                        var target = Path.Combine(appDirectory, Path.Combine(parts.Skip(2).ToArray()));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                progress?.Invoke(90);
                // Once the files are unpacked, this stub only records the applied entries.
                // Squirrel.Windows also starts the new version's Squirrel-aware executables with
                // --squirrel-install or --squirrel-updated, which is what reaches the callbacks of
                // HandleEvents.
                File.AppendAllLines(Path.Combine(PackagesDirectory, "RELEASES"), updateInfo.ReleasesToApply.Select(entry => entry.EntryAsString));
                progress?.Invoke(100);
                return appDirectory;
            });
        }

        public void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly, string programArguments, string icon)
        {
            var target = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
            var linkFile = LinkFilePath(target, locations);
            // updateOnly false keeps an existing link; true writes it afresh.
            if (!updateOnly && File.Exists(linkFile))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(linkFile));
            new Shell.ShellLink { Target = target, Arguments = programArguments }.Save(linkFile);
        }

        public void RemoveShortcutsForExecutable(string exeName, ShortcutLocation locations)
        {
            File.Delete(LinkFilePath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName), locations));
        }

        private static string LinkFilePath(string target, ShortcutLocation location)
        {
            var linkName = Path.GetFileNameWithoutExtension(target) + ".lnk";
            if (location == ShortcutLocation.Desktop)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), linkName);
            var company = FileVersionInfo.GetVersionInfo(target).CompanyName;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", company, linkName);
        }

        /// <summary>
        /// Once this process has exited, starts exeToStart from the newest app-{version} folder, else
        /// from the running app's folder. Here a /bin/sh waits for the exit and starts it with Mono.
        /// </summary>
        public static void RestartAppWhenExited(string exeToStart = null, string arguments = null)
        {
            exeToStart = exeToStart ?? Path.GetFileName(Assembly.GetEntryAssembly().Location);
            var rootAppDirectory = new UpdateManager(null).RootAppDirectory;
            var newest = Directory.Exists(rootAppDirectory)
                ? Directory.GetDirectories(rootAppDirectory, "app-*")
                    .Select(folder => SemanticVersion.TryParse(Path.GetFileName(folder).Substring(4), out var version) ? new { folder, version } : null)
                    .Where(x => x != null)
                    .OrderBy(x => x.version)
                    .LastOrDefault()?.folder
                : null;
            var folderToStart = newest ?? AppDomain.CurrentDomain.BaseDirectory;
            var script = $"while kill -0 {Process.GetCurrentProcess().Id} 2>/dev/null; do sleep 0.1; done; "
                + $"cd '{folderToStart}' && exec mono '{exeToStart}' {arguments}";
            Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"{script}\"") { UseShellExecute = false });
        }

        /// <summary>
        /// A file of the feed; over http WebClient fails with WebException, which the caller handles as a network error.
        /// </summary>
        private byte[] ReadFromFeed(string fileName)
        {
            if (!IsHttp)
                return File.ReadAllBytes(Path.Combine(_urlOrPath, fileName));
            using (var client = new WebClient())
                return client.DownloadData(_urlOrPath.TrimEnd('/') + "/" + fileName);
        }

        /// <summary>
        /// The first operation takes an exclusive lock file in RootAppDirectory and holds it until Dispose.
        /// </summary>
        private void AcquireLock()
        {
            lock (this)
            {
                if (_lockFile != null)
                    return;
                Directory.CreateDirectory(RootAppDirectory);
                var path = Path.Combine(RootAppDirectory, ".lock");
                FileStream file = null;
                try
                {
                    // FileShare.None keeps out the other managers of this process, Lock those of other processes.
                    file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    file.Lock(0, 1);
                    _lockFile = file;
                }
                catch (IOException exc)
                {
                    file?.Dispose();
                    throw new IOException($"Could not acquire the update lock {path}: another UpdateManager holds it.", exc);
                }
            }
        }

        public void Dispose()
        {
            _lockFile?.Dispose();
            _lockFile = null;
        }
    }
}
