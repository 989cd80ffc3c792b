/*
 * Holds a parsed release note as an array of per-version entries and hands YAML conversion in both
 * directions to the shared ReleaseNoteSerializer instance. ReplaceLFtoCRLF edits each entry's
 * Description in place and returns the same object, so it can be chained directly after FromYaml.
 */
namespace DorvaNor.Update.Information
{
    /// <summary>
    /// リリース情報
    /// </summary>
    /// <remarks>
    /// Squirrel のCheckUpdateとかでもれなく DownloadReleases するバージョンのリリースノートが得られるが、
    /// アンインストーラなど、リリースノートが不要なケースもあるのでCheckUpdateの結果と分けておいたほうが便利
    /// </remarks>
    public class ReleaseNote
    {
        /// <summary>
        /// May be null; ReplaceLFtoCRLF, the extension methods and the formatter all check for that
        /// before reading entries.
        /// </summary>
        public ReleaseVersionInfo[] Versions { get; set; }

        public string ToYaml()
        {
            return ReleaseNoteSerializer.Default.ToYaml(this);
        }

        public static ReleaseNote FromYaml(string yaml)
        {
            return ReleaseNoteSerializer.Default.FromYaml(yaml);
        }

        /// <summary>
        /// MiniYamlとYamlDotNetで差異があるので一方に合わせる
        /// </summary>
        /// <returns></returns>
        public ReleaseNote ReplaceLFtoCRLF()
        {
            if (Versions != null)
            {
                foreach (var version in Versions)
                {
                    if (version.Description != null)
                    {
                        version.Description = version.Description.Replace("\n", "\r\n");
                    }
                }
            }
            return this;
        }
    }
}
