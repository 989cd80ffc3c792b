// Stand-in for Squirrel.Windows (no registry serves it here): only what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NuGet;

namespace Squirrel
{
    /// <summary>
    /// One line of a RELEASES file: "SHA1 FILENAME SIZE", FILENAME being "{AppName}-{version}-full.nupkg".
    /// </summary>
    public class ReleaseEntry
    {
        static readonly Regex FileNameVersion = new Regex(@"^.+?-(\d+\.\d+.*)-full\.nupkg$");

        private ReleaseEntry(string entryAsString)
        {
            EntryAsString = entryAsString;
            Filename = entryAsString.Split(' ')[1];
            Version = SemanticVersion.Parse(FileNameVersion.Match(Filename).Groups[1].Value);
        }

        public SemanticVersion Version { get; }
        public string EntryAsString { get; }
        internal string Filename { get; }

        internal static List<ReleaseEntry> ParseReleaseFile(string text)
        {
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .Select(line => new ReleaseEntry(line))
                .ToList();
        }
    }
}
