/*
 * Exercises the release note pieces directly. They cover the YAML round trip, the choice of
 * versions whose notes are announced, and plain-text formatting. They also cover the HTTP client's
 * handling of missing or empty bodies, and the manager's rule of showing notes only for a
 * non-silent update. Downloads go to a LocalServer on the loopback address, and log output is
 * captured in a ListSink.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CampaignEditor;
using DorvaNor.Logging;
using DorvaNor.Update.Information;
using Serilog;
using ILogger = Serilog.ILogger;
using SemanticVersion = NuGet.SemanticVersion;
using Xunit;

namespace DorvaNor.Update.Tests
{
    public class InformationTests
    {
        /// <summary>
        /// Uses a fixed date, so formatted text starts with 2024/01/02.
        /// </summary>
        static ReleaseVersionInfo Info(string version, bool notify = true, string header = "Header", string description = "Text")
        {
            return new ReleaseVersionInfo { Version = version, EnableNotification = notify, ReleaseDate = new DateTime(2024, 1, 2), Header = header, Description = description };
        }

        static SemanticVersion[] Versions(params string[] versions)
        {
            return versions.Select(SemanticVersion.Parse).ToArray();
        }

        /// <summary>
        /// The property initializer for Sink runs before the constructor body, so Sink already
        /// exists when the logger is built.
        /// </summary>
        class Loggers : ILoggers
        {
            public Loggers()
            {
                SharedLogger = new LoggerConfiguration().WriteTo.Sink(Sink).CreateLogger();
            }

            public ListSink Sink { get; } = new ListSink();
            public ILogger SharedLogger { get; }
        }

        [Fact]
        public void ReleaseNoteRoundTripsThroughYamlAndTurnsLFIntoCRLF()
        {
            // The descriptions contain bare LF; the two entries differ in every field.
            var note = new ReleaseNote { Versions = new[] { Info("1.1.0", true, "H1", "a\nb"), Info("1.0.0", false, "H0", "c") } };

            var read = ReleaseNote.FromYaml(note.ToYaml());

            Assert.Equal(2, read.Versions.Length);
            for (var i = 0; i < 2; i++)
            {
                Assert.Equal(note.Versions[i].Version, read.Versions[i].Version);
                Assert.Equal(note.Versions[i].EnableNotification, read.Versions[i].EnableNotification);
                Assert.Equal(note.Versions[i].ReleaseDate, read.Versions[i].ReleaseDate);
                Assert.Equal(note.Versions[i].Header, read.Versions[i].Header);
                Assert.Equal(note.Versions[i].Description, read.Versions[i].Description);
            }
            // ReplaceLFtoCRLF changes the note in place and returns the same object, which is why
            // the next assert sees CRLF.
            Assert.Same(read, read.ReplaceLFtoCRLF());
            Assert.Equal("a\r\nb", read.Versions[0].Description);
        }

        [Fact]
        public void TargetVersionsAreTheNotifiedOnesAmongTheTargets()
        {
            // Mixes a notified entry, an unnotified one, an entry whose version doesn't parse and
            // another notified one.
            var note = new ReleaseNote { Versions = new[] { Info("1.2.0"), Info("1.1.0", notify: false), Info("not a version"), Info("1.0.0") } };

            var targets = note.GetTargetVersions(Versions("1.2.0", "1.1.0"));

            // Of the two requested versions, 1.1.0 drops out because its notification is off, and
            // the bad entry causes no exception.
            Assert.Equal(new[] { "1.2.0" }, targets.Select(t => t.VersionInfo.Version));
            Assert.True(note.HasNotificationVersions(Versions("1.0.0")));
            Assert.False(note.HasNotificationVersions(Versions("1.1.0")));
            // These calls on a null note don't throw, so they must be extension methods. Null
            // gives null targets and false.
            Assert.Null(((ReleaseNote)null).GetTargetVersions(Versions("1.0.0")));
            Assert.False(((ReleaseNote)null).HasNotificationVersions(Versions("1.0.0")));
        }

        [Fact]
        public void PlainTextIsNewestFirstWithSeparatorsBetweenAndAtMostMaxVersions()
        {
            // Entries are given out of order, and 1.0.0 has an empty header.
            var note = new ReleaseNote { Versions = new[] { Info("1.0.0", header: ""), Info("1.2.0"), Info("1.1.0") } };

            // A limit of 2 keeps the newest two, 1.2.0 and 1.1.0, and drops 1.0.0.
            var text = ReleaseNoteFormatter.GetPlainText(note, Versions("1.0.0", "1.1.0", "1.2.0"), 2);
            var all = ReleaseNoteFormatter.GetPlainText(note, Versions("1.0.0", "1.1.0", "1.2.0"));

            var separator = "------------------------------------------" + Environment.NewLine;
            // Each heading reads date, version and header, with two spaces between them.
            Assert.StartsWith("2024/01/02  1.2.0  Header" + Environment.NewLine, text);
            Assert.Contains(separator + "2024/01/02  1.1.0  Header", text);
            Assert.DoesNotContain("1.0.0", text);
            // Three versions give two separators, placed only between entries.
            Assert.Equal(2, all.Split(new[] { separator }, StringSplitOptions.None).Length - 1);
            // With an empty header, the heading line ends right after the version.
            Assert.Contains(separator + "2024/01/02  1.0.0" + Environment.NewLine, all);
        }

        [Fact]
        public async Task ClientDownloadsByLanguageAndGivesNullForAnEmptyBodyOrAFailure()
        {
            var yaml = new ReleaseNote { Versions = new[] { Info("1.1.0") } }.ToYaml();
            // The path ja returns the YAML, empty returns zero bytes, and any other path returns
            // 404.
            using (var server = new LocalServer(path => path == "ja" ? Encoding.UTF8.GetBytes(yaml) : path == "empty" ? new byte[0] : null))
            {
                var loggers = new Loggers();
                var client = new ReleaseNoteClient(new HttpClient(), server.Url + "ja", server.Url + "missing", loggers);

                Assert.Equal("1.1.0", (await client.DownlaodReleaseNoteAsync(YceLanguage.Japanese)).Versions.Single().Version);
                // A 404 gives null rather than an exception, with a single log event naming the
                // URL.
                Assert.Null(await client.DownlaodReleaseNoteAsync(YceLanguage.English));
                Assert.Contains(server.Url + "missing", loggers.Sink.Events.Single().RenderMessage());
                // No loggers are passed here; an empty body also gives null.
                Assert.Null(await new ReleaseNoteClient(new HttpClient(), server.Url + "empty", null).DownlaodReleaseNoteAsync(YceLanguage.Japanese));
            }
        }

        [Fact]
        public async Task ManagerShowsTheNotesOfAnUpdateUnlessItIsSilent()
        {
            var yaml = new ReleaseNote { Versions = new[] { Info("1.1.0"), Info("1.0.0", notify: false) } }.ToYaml();
            // Returns the same YAML for every path, so both language URLs work.
            using (var server = new LocalServer(path => Encoding.UTF8.GetBytes(yaml)))
            {
                string shown = null;
                var manager = new ReleaseNoteManager(new ReleaseNoteClient(new HttpClient(), server.Url, server.Url), YceLanguage.English, text => shown = text);

                Assert.True(manager.HasReleaseNote(Versions("1.1.0")));
                Assert.False(manager.HasReleaseNote(Versions("1.0.0")));
                // Silent, so the callback must not run.
                await manager.NotifyReleaseNote(Versions("1.1.0"), true);
                Assert.Null(shown);
                await manager.NotifyReleaseNote(Versions("1.1.0"), false);
                Assert.StartsWith("2024/01/02  1.1.0  Header", shown);
            }
        }
    }
}
