/*
 * One version's entry in a release note. Version is a plain string, so the information tests
 * expect an entry that doesn't parse to be skipped rather than fail.
 */
using System;

namespace DorvaNor.Update.Information
{
    /// <summary>
    /// リリースノートの1バージョン分
    /// </summary>
    public class ReleaseVersionInfo
    {
        public string Version { get; set; }
        /// <summary>更新後に通知するかどうか</summary>
        public bool EnableNotification { get; set; }
        public DateTime ReleaseDate { get; set; }
        public string Header { get; set; }
        public string Description { get; set; }
    }
}
