/*
 * Builds a plain-text release note for a set of target versions. Matching entries are sorted
 * newest first and capped at a count. Each is written as a header line with the date, the version
 * and an optional header, then a blank line, then its description, with a dashed separator between
 * entries. A missing note, missing entries or missing targets give an empty string rather than
 * null.
 */
using System;
using System.Linq;
using System.Text;

namespace DorvaNor.Update.Information
{
    public class ReleaseNoteFormatter
    {
        public const int DefaultMaxTargetVersionCount = 10;

        public static string GetPlainText(ReleaseNote releaseNote, NuGet.SemanticVersion[] targetVersions)
        {
            return GetPlainText(releaseNote, targetVersions, DefaultMaxTargetVersionCount);
        }
        /// <summary>
        ///リリースノートからバージョン化したリリースノートを返す
        /// </summary>
        /// <remarks>複数バージョンの場合、降順になるらしい</remarks>
        public static string GetPlainText(ReleaseNote releaseNote, NuGet.SemanticVersion[] targetVersions, int maxVersionCount)
        {
            if (releaseNote?.Versions == null || targetVersions == null)
                return string.Empty;
            // Sorting before Take keeps the newest matches: with 12 matches and the default cap of
            // 10, the two oldest versions are left out.
            var vs = releaseNote.GetTargetVersions(targetVersions).OrderByDescending(x => x.Version).Take(maxVersionCount);
            var sb = new StringBuilder(2048);
            foreach (var tuple in vs)
            {
                var info = tuple.VersionInfo;
                // The builder is empty only before the first entry is written, so separators
                // appear between entries and never before the first one.
                if (sb.Length != 0)
                    sb.AppendLine("------------------------------------------");
                var dstr = string.Format("{0:yyyy/MM/dd}", info.ReleaseDate);
                var header = string.IsNullOrEmpty(info.Header) ? dstr + "  " + info.Version : dstr + "  " + info.Version + "  " + info.Header;
                sb.AppendLine(header);
                sb.AppendLine(string.Empty);
                if (!string.IsNullOrEmpty(info.Description))
                    sb.AppendLine(info.Description);
            }
            return sb.ToString();
        }
    }
}
