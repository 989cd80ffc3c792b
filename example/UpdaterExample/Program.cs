/*
 * Runs the update library the way a desktop app would. It first passes the process's Squirrel
 * events to YceSquirrelAwareApp.HandleEvents, with a callback that removes the app's data folder,
 * and ends when that call returns true. Otherwise it builds the release note client and manager
 * from app settings, checks the feed once, and prints what it found. It then applies any update,
 * in the background or behind a progress dialog, and restarts into the new version.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using CampaignEditor;
using CampaignEditor.Models.Messages.SponsoredSearch;
using DorvaNor.Logging;
using DorvaNor.Update.Information;
using DorvaNor.Update.SquirrelVersion;
using Serilog;
using Squirrel;

namespace UpdaterExample
{
    /// <summary>
    /// ライブラリの利用側 (デスクトップアプリ) の役だけをする例
    /// </summary>
    public static class Program
    {
        const string ExeName = "UpdaterExample.exe";

        public static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            var updateUrl = settings["UpdateUrl"];
            // On Mono with HOME set and no XDG_DATA_HOME, this resolves under HOME/.local/share,
            // which is where the example tests look for it.
            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvaNor", "UpdaterExample");
            var loggers = new ConsoleLoggers();

            if (YceSquirrelAwareApp.HandleEvents(ExeName, updateUrl, () => DeleteDataFolder(dataFolder), loggers.SharedLogger, Path.Combine(dataFolder, settings["LogFolder"])))
                return;

            var client = new ReleaseNoteClient(new HttpClient(), settings["ReleaseNoteJapaneseUrl"], settings["ReleaseNoteEnglishUrl"], loggers);
            // Enum.Parse matches member names case-sensitively, so Language must read exactly
            // Japanese or English; a missing or unknown value throws here.
            var language = (YceLanguage)Enum.Parse(typeof(YceLanguage), settings["Language"]);
            var releaseNoteManager = new ReleaseNoteManager(client, language, text => Console.WriteLine("Release note:\n" + text));
            using (var updater = new YceUpdater(updateUrl, new MajorVersionManager(), ExeName, releaseNoteManager, loggers))
            {
                Console.WriteLine("CurrentlyInstalledVersion: " + updater.CurrentlyInstalledVersion());
                var info = updater.CheckUpdate(true, 30, ProgressForm.Create(Message.Message_Label_UpdateScreenTitle));
                Console.WriteLine("Status: " + info.Status);
                Console.WriteLine("FutureReleaseEntryVersion: " + info.FutureReleaseEntryVersion);
                // With nothing to apply, the program ends without restarting.
                if (!info.HasUpdates)
                    return;
                Console.WriteLine("IsSilentUpdate: " + info.IsSilentUpdate);
                Console.WriteLine("HasReleaseNote: " + info.HasReleaseNote);
                if (info.IsSilentUpdate)
                {
                    // A silent update runs in the background and prints no release note; Wait
                    // keeps the process alive until it finishes.
                    updater.UpdateAsync(info);
                    updater.Wait();
                }
                else
                {
                    updater.UpdateProgress(info);
                }
                // In the example tests, the restarted exe writes to the same output, so its lines
                // follow this run's lines.
                updater.Restart();
            }
        }

        static void DeleteDataFolder(string dataFolder)
        {
            // A missing folder is not an error; Delete with true removes all its contents.
            if (Directory.Exists(dataFolder))
                Directory.Delete(dataFolder, true);
        }

        class ConsoleLoggers : ILoggers
        {
            public ILogger SharedLogger { get; } = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        }

        /// <summary>
        /// 実行中のexeよりメジャーバージョンが上がるリリースがあれば必須の更新とする
        /// </summary>
        class MajorVersionManager : IYceVersionManager
        {
            /// <summary>
            /// Compares only major numbers. If the running exe is 1.4.2, a 2.0.0 release gives true
            /// and a 1.9.0 release gives false. An empty list gives false.
            /// </summary>
            public bool HasRequireUpdate(IEnumerable<ReleaseEntry> releasesToApply)
            {
                var running = Assembly.GetEntryAssembly().GetName().Version;
                return releasesToApply.Any(entry => entry.Version.Version.Major > running.Major);
            }
        }
    }
}
