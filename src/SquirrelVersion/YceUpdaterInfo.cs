/*
 * Combines Squirrel's UpdateInfo with a cached YceUpdateStatus, and works out whether an update
 * exists, whether it is required and whether it can run silently. An info made by
 * CreateWithExamineStatus starts the requirement check on the thread pool at once, and Status
 * blocks on it only the first time it is read. Infos built from a status alone, or without
 * updates, carry a fixed status. Implicit conversions let statuses and infos be used in place of
 * each other.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NuGet;
using Squirrel;
using DorvaNor.Update.Information;

namespace DorvaNor.Update.SquirrelVersion
{
    /// <summary>
    /// YceUpdateStatus + UpdateInfo
    /// </summary>
    /// <remarks>
    /// <para>これは CheckUpdate 等が投げていた UpdateInfo と GetNeedUpdateStatus が返していた YceUpdateStatus を統合した形となる。</para>
    /// <para>
    /// また、GetNeedUpdateStatus も IYceVersionManager に処理が移管されたので、抹殺。<br />
    /// ただし、HasRequireUpdate が重いかもだし、使用できないシーンもあるので、
    /// HasRequireUpdate が必要になるまで遅延するように Status プロパティには練りを加えておいた。
    /// </para>
    /// </remarks>
    public class YceUpdaterInfo
    {
        private IYceVersionManager               _versionManager;
        private YceUpdateStatus?                 _statusCache;
        private Task<YceUpdateStatus>            _examineStatusTask;

        private YceUpdaterInfo(UpdateInfo updateInfo, bool isStartingUpdate, IYceVersionManager versionManager, ReleaseNoteManager releaseNoteManager)
        {
            UpdateInfo = updateInfo;
            IsStartingUpdate = isStartingUpdate;
            ReleaseNoteManager = releaseNoteManager;
            _versionManager = versionManager;
            // With nothing to apply, the status is set to NoUpdate at once, so the background
            // check's result is never read.
            if (!HasUpdates)
                _statusCache = YceUpdateStatus.NoUpdate;
        }

        /// <summary>
        /// 起動時の更新(確認)かどうか
        /// </summary>
        /// <remarks>更新で起動するのではなく、起動している間に更新を確認するかどうかの場合、false です。</remarks>
        public bool IsStartingUpdate { get; }
        public ReleaseNoteManager ReleaseNoteManager { get; }

        /// <summary>
        /// A status-only info has no UpdateInfo and no ReleaseNoteManager, so HasUpdates is false
        /// and ReleasesToApplyVersions is null.
        /// </summary>
        public YceUpdaterInfo(YceUpdateStatus status)
        {
            _statusCache = status;
        }
        public static YceUpdaterInfo CreateWithExamineStatus(UpdateInfo updateInfo, bool isStartingUpdate, IYceVersionManager versionManager, ReleaseNoteManager releaseNoteManager)
        {
            var info = new YceUpdaterInfo(updateInfo, isStartingUpdate, versionManager, releaseNoteManager);
            info.StartExamineStatus();
            return info;
        }

        public UpdateInfo UpdateInfo { get; }

        /// <summary>
        /// 静かにアップデートするかどうか
        /// </summary>
        public bool IsSilentUpdate
        {
            get
            {
                // A check made while the app is already running always updates silently. At
                // startup, only a not-required update with no release note is silent; for example,
                // RequiredUpdate at startup gives false.
                if (!IsStartingUpdate)
                    return true;
                if (Status != YceUpdateStatus.NotRequiredUpdate)
                    return false;
                return !HasReleaseNote;
            }
        }

        /// <summary>
        /// あるかどうか
        /// </summary>
        /// <remarks>
        /// <para>「あるかどうか」であって「必須かどうか」ではないので注意。</para>
        /// <para>「必須かどうか」を調べるには、
        /// YceUpdateStatus の HasRequireUpdate を
        /// <see cref="Status" />にして扱う方法をオススメする。</para>
        /// </remarks>
        public bool HasUpdates
        {
            // True only when Squirrel listed at least one release to apply.
            get { return UpdateInfo?.ReleasesToApply?.Any() == true;  }
        }

        public SemanticVersion[] ReleasesToApplyVersions
        {
            get
            {
                // Null when there is no UpdateInfo or no release list.
                return UpdateInfo?.ReleasesToApply?.Select(entry => entry.Version).ToArray();
            }
        }
        public bool HasReleaseNote
        {
            get
            {
                return ReleaseNoteManager.HasReleaseNote(ReleasesToApplyVersions);
            }
        }

        /// <summary>リリースされる最新バージョンを確認する</summary>
        public string FutureReleaseEntryVersion => UpdateInfo?.FutureReleaseEntry.Version.ToString();

        /// <remarks>
        /// HasRequireUpdates の結果を繰り返し取得する際、
        /// 2回目以降のレスポンスを改善するためにキャッシュしておく。
        /// </remarks>
        private void StartExamineStatus()
        {
            if (UpdateInfo != null)
            {
                //200ms 程度かかるっぽいので Task 化。Status取る前に一応完了しているでしょう。
                _examineStatusTask = Task.Run(() => _versionManager.HasRequireUpdate(UpdateInfo.ReleasesToApply) ? YceUpdateStatus.RequiredUpdate : YceUpdateStatus.NotRequiredUpdate);
            }
        }

        public YceUpdateStatus Status
        {
            // The first read stores the task's result, blocking until the task finishes, and later
            // reads use the cache. An exception thrown by HasRequireUpdate surfaces here as an
            // AggregateException.
            get { return _statusCache ?? (_statusCache = _examineStatusTask.Result).Value; }
        }
        public bool HasRequireUpdates { get { return Status == YceUpdateStatus.RequiredUpdate; } }

        public static implicit operator YceUpdaterInfo(YceUpdateStatus status)
        {
            return new YceUpdaterInfo(status);
        }
        public static implicit operator YceUpdateStatus(YceUpdaterInfo info)
        {
            // Reading Status may block until the background requirement check finishes.
            return info.Status;
        }

        public override string ToString()
        {
            return Status.ToString();
        }
    }
}
