/*
 * Downloads the release note at most once, on first use, and shares it between HasReleaseNote and
 * NotifyReleaseNote, since the Lazy holds a single task. After an update it shows the note's plain
 * text through the caller's action.
 */
using System;
using System.Threading.Tasks;
using CampaignEditor;
using NuGet;

namespace DorvaNor.Update.Information
{
    /// <summary>
    /// リリースノートを一度だけ取得して保持し、更新後に表示する
    /// </summary>
    public class ReleaseNoteManager
    {
        private readonly Lazy<Task<ReleaseNote>> _releaseNote;
        private readonly Action<string> _show;

        public ReleaseNoteManager(ReleaseNoteClient client, YceLanguage language, Action<string> show)
        {
            // UIスレッドから Result で待ってもデッドロックしないようにスレッドプールで取得する
            _releaseNote = new Lazy<Task<ReleaseNote>>(() => Task.Run(() => client.DownlaodReleaseNoteAsync(language).AsTask()));
            _show = show;
        }

        public bool HasReleaseNote(SemanticVersion[] versions)
        {
            // Blocks until the shared download ends. A failed download gives a null note, and the
            // tests show HasNotificationVersions returns false for null.
            return _releaseNote.Value.Result.HasNotificationVersions(versions);
        }

        public async Task NotifyReleaseNote(SemanticVersion[] versions, bool isSilentUpdate)
        {
            // A silent update shows nothing and does not start the download.
            if (isSilentUpdate)
                return;
            var releaseNote = await _releaseNote.Value;
            if (releaseNote.HasNotificationVersions(versions))
                _show(ReleaseNoteFormatter.GetPlainText(releaseNote, versions));
        }
    }
}
