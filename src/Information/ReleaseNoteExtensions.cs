/*
 * Matches release note entries against a set of package versions. An entry is kept only if its
 * notifications are enabled and its Version string parses as a SemanticVersion equal to one of the
 * targets. Entries that do not parse are dropped rather than raising an error.
 * HasNotificationVersions reduces that match to whether anything survived.
 */
using System.Linq;
using NuGet;

namespace DorvaNor.Update.Information
{
    public static class ReleaseNoteExtensions
    {
        public static (SemanticVersion Version, ReleaseVersionInfo VersionInfo)[] GetTargetVersions(this ReleaseNote releaseNote, SemanticVersion[] targetVersions)
        {
            // A missing note, or one without versions, gives null here and false in HasNotificationVersions.
            if (releaseNote?.Versions == null)
                return null;
            // The result keeps the order of Versions, not of targetVersions; the formatter sorts
            // it again itself.
            return releaseNote.Versions
                     .Where(vi => vi.EnableNotification)
                     .Select(vi => SemanticVersion.TryParse(vi.Version, out var version) ? new { VersionInfo = vi, Version = version } : null)
                     .Where(x => x != null && targetVersions.Contains(x.Version))
                     .Select(x => (Version: x.Version, VersionInfo: x.VersionInfo))
                     .ToArray();

        }
        public static bool HasNotificationVersions(this ReleaseNote releaseNote, SemanticVersion[] targetVersions)
        {
            if (releaseNote == null)
                return false;
            return GetTargetVersions(releaseNote, targetVersions)?.Length > 0;
        }
    }
}
