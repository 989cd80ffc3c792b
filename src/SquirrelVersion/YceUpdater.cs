/*
 * Wraps a lazily created Squirrel UpdateManager for one update URL. CheckUpdate asks the server
 * for pending releases within a timeout and wraps the answer in a YceUpdaterInfo. The update
 * methods build one background task that downloads and applies the releases, then passes the
 * applied versions to the ReleaseNoteManager. Only one task is held at a time: UpdateAsync and
 * UpdateProgress do nothing while one exists, and Wait blocks on it and then clears it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CampaignEditor.Models.Messages.SponsoredSearch;
using NuGet;
using Serilog;
using ILogger = Serilog.ILogger;
using Squirrel;
using DorvaNor.Logging;
using DorvaNor.Update.Information;

namespace DorvaNor.Update.SquirrelVersion
{
    public class YceUpdater : IDisposable
    {
        private IYceVersionManager   _versionManager;
        private UpdateManager        _sqUpdateManager;
        private Task                 _updateTask;
        private string               _restartExeName;
        private string               _updateUrl;
        private ILoggers             _loggers;

        public ReleaseNoteManager ReleaseNoteManager { get; }

        
        /// <summary>
        /// updateUrl で更新フォルダのあるWebサーバを指定する
        /// </summary>
        /// <param name="updateUrl"></param>
        /// <param name="versionManager"></param>
        /// <param name="restartExeName"></param>
        /// <param name="releaseNoteManager"></param>
        /// <param name="loggers"></param>
        public YceUpdater(string updateUrl, IYceVersionManager versionManager, string restartExeName
            , ReleaseNoteManager releaseNoteManager, ILoggers loggers = null)
        {
            _updateUrl = updateUrl;
            _versionManager = versionManager;
            _restartExeName = restartExeName;
            _loggers = loggers;
            ReleaseNoteManager = releaseNoteManager;
        }

        public ILogger Logger => _loggers?.SharedLogger;

        /// <summary>
        /// Every instance operation shares this one manager until Dispose; any call after Dispose
        /// creates a new manager.
        /// </summary>
        private UpdateManager GetUpdMgr()
        {
            if (_sqUpdateManager == null)
            {
                _sqUpdateManager = new UpdateManager(_updateUrl);
                Logger?.Debug("UpdateManager RootAppDirectory=" + _sqUpdateManager.RootAppDirectory +
                             ", ApplicationName=" + _sqUpdateManager.ApplicationName);
            }
            return _sqUpdateManager;
        }

        /// <summary>
        /// squelrelは起動ディレクトリのバージョンを変えるので
        /// CodeVersionManager で isNewAppVersion する時は、executable 引数でホスト名を指定する必要がある。
        /// </summary>
        /// <returns></returns>
        public SemanticVersion CurrentlyInstalledVersion(string executable = null)
        {
            return GetUpdMgr().CurrentlyInstalledVersion(executable);
        }

        public YceUpdaterInfo CheckUpdate(bool isStartingUpdateCheck, int updateCheckTimeoutSeconds, IProgressView view = null, bool ignoreDelta = false)
        {
            Logger?.Debug("YceUpdater.CheckUpdate");
            // With a view, the check runs through the view's ShowDialogWithTaskStart and the view
            // receives the progress. Without a view, the check runs on the calling thread with no
            // progress reporting.
            return view == null
                ? CheckUpdate()
                : view.ShowDialogWithTaskStart(() => CheckUpdate(view));

            // A local function, so both branches share the timeout, the delta flag and the startup
            // flag from the outer call.
            YceUpdaterInfo CheckUpdate(IProgress<int> progress = null)
            {
                Logger?.Information("Check Update url:{updateUrl} timeout:{sec}sec", _updateUrl, updateCheckTimeoutSeconds);
                try
                {
                    // タイムアウトWebRequest
                    var manager = GetUpdMgr();
                    var task = manager.CheckForUpdate(ignoreDelta, p => progress?.Report(p));
                    // Wait with a timeout returns without cancelling anything, so on timeout the
                    // Squirrel check keeps running in the background. For example, 30 seconds
                    // becomes 30000 ms. A faulted task makes Wait throw an AggregateException,
                    // which the catch blocks below handle.
                    task.Wait(updateCheckTimeoutSeconds * 1000);

                    // タスクが終わっていない場合
                    if (task.IsCompleted == false)
                    {
                        Logger?.Error("CheckForUpdate is {updateCheckTimeoutSeconds}sec Timeout.", updateCheckTimeoutSeconds);
                        // The implicit conversion wraps the status in an info with no UpdateInfo,
                        // so HasUpdates is false and DownloadAndApply does nothing with it.
                        return YceUpdateStatus.Unknown;
                    }
                    // タスクが終わっている場合は正常終了
                    return YceUpdaterInfo.CreateWithExamineStatus(task.Result, isStartingUpdateCheck, _versionManager, ReleaseNoteManager);
                }
                catch (AggregateException e) when (e.InnerException is WebException)
                {
                    // API通信エラーのときは無視してクライアント情報生成に移行
                    Logger?.Error(e, "CheckUpdate で WebException");
                    return YceUpdateStatus.Unknown;
                }
                catch (AggregateException e) when (e.InnerException != null)
                {
                    if (IsSquirrelCouldntAcquireLockException(e.InnerException))
                    {
                        // {localAppData}/DorvaNor/.dead ファイルなどを作る時に
                        // 同期処理 GetFileLock と、Squirrelの 2つの別プロセスが掴んでいて失敗しているケースと思われる。
                        // ロック解放されるまで待つと言いたいが、UpdaterInfoのところで使用側から見ると、ここでユーザに否を唱えても仕方ない。
                        //  同じ処理はどうせ別プロセスRestartonExit に入るはずだが、そちらも同様に例外になる。その前に落ちているので、
                        // RestartAppWhenExited に書いた処理とあわせて、より上位で判断するように対応した。YCE-166
                        Logger?.Error(e, "CheckUpdate で排他エラー。更新確認ができないので、NoUpdate で終了。");
                        return YceUpdateStatus.NoUpdate;
                    }
                    Logger?.Error(e.InnerException, "CheckUpdate");
                    // Any other inner failure is logged and rethrown as the original
                    // AggregateException.
                    throw;
                }
                catch (Exception exc)
                {
                    Logger?.Error(exc, "YceUpdater.CheckUpdate");
                    throw;
                }
            }
        }

        public bool HasReleaseNote(YceUpdaterInfo info)
        {
            // info must not be null; only the versions Squirrel would apply are checked against
            // the release note.
            return ReleaseNoteManager.HasReleaseNote(info.ReleasesToApplyVersions);
        }

        /// <summary>
        /// URLSquirrel オブジェクトの Apply のの中で起こるらしいが、詳細不明。WebClientやStringBuilder の中で起こるらしい。
        /// </summary>
        private bool IsSquirrelCouldntAcquireLockException(Exception exc)
        {
            // A lock failure is recognized only when Source mentions Squirrel and Message contains
            // the lowercase word "lock". A message spelling it "Lock" does not match.
            if (exc.Source?.Contains("Squirrel") ?? false)
            {
                return exc.Message?.Contains("lock") ?? false;
            }
            return false;
        }

        private void DownloadAndApply(YceUpdaterInfo info, IProgress<int> progress = null)
        {
            try
            {
                // Returns quietly for a null info or for one with nothing to apply, such as the
                // status-only info from a timed-out check.
                if (info?.HasUpdates != true)
                    return;
                Logger?.Information("YceUpdater Update Found!");
                var toApply = info.UpdateInfo.ReleasesToApply;

                Logger?.Information("YceUpdater DownloadReleases. release to apply count:{count}, vertions:{versions}", toApply.Count(), string.Join(";", toApply.Select(entry => entry.Version.ToString()).ToArray()));

                //ReleaseEntry 一つずつ表示
                foreach (var releaseEntry in toApply)
                {
                    Logger?.Information("YceUpdater Package : " + releaseEntry.EntryAsString);
                }

                var manager = GetUpdMgr();
                // The download must finish before ApplyReleases runs. Blocking with Wait wraps any
                // failure in an AggregateException, which the exception filters in this class
                // expect.
                manager.DownloadReleases(toApply).Wait();
                Logger?.Information("YceUpdater DownloadReleases Done.");
                Logger?.Information("YceUpdater ApplyReleases");
                var installedpath = manager.ApplyReleases(info.UpdateInfo,
                    p =>
                    {
                        Logger?.Information("YceUpdater Progress {progress}", p);
                        progress?.Report(p);
                    }).Result;
                Logger?.Information("YceUpdater ApplyReleases Done.");
                Logger?.Verbose("[Secure] installed path:{installedpath}", installedpath);
                // Reached only after a successful apply, so a failed update never passes versions
                // on for release notes.
                ReleaseNoteManager.NotifyReleaseNote(toApply.Select(releaseEntry => releaseEntry.Version).ToArray(), info.IsSilentUpdate).Wait();
            }
            catch (AggregateException e) when (e.InnerException is Exception && IsSquirrelCouldntAcquireLockException(e.InnerException))
            {
                Logger?.Error(e, "AppryUpdateFromUpdateInfo で排他エラー");
            }
        }

        #region Task 系操作を自分に寄せてみるかな

        private void BuildUpdateTask(YceUpdaterInfo info, IProgress<int> progress = null)
        {
            if(info == null)
                throw new ArgumentNullException(nameof(info));
            // The task is created unstarted, so UpdateAsync and UpdateProgress can each decide how
            // to start it.
            _updateTask = new Task(() =>
            {
                Logger?.Information("YceUpdater Start Updating Task.");
                try
                {
                    DownloadAndApply(info, progress);
                }
                catch (AggregateException e)
                when (e.InnerException is Win32Exception)
                {
                    // 特定のケースでアプリケーションを起動しない等の不具合の可能性（30/85台）。delta ファイルが壊れている可能性を検討し、再実行して改善するかテストを行う
                    Logger?.Warning(e, "YceUpdater 更新処理中にエラーが発生しました。デルタが無効な可能性があるため、デルタを無視して再実行します。");
                    // Retries once with a fresh check that ignores delta packages, using a fixed
                    // 60-second timeout and no view. If that check times out, the resulting
                    // Unknown info has no updates, and the retry returns without applying
                    // anything.
                    var newInfo = CheckUpdate(info.IsStartingUpdate, 60, null, true);
                    Logger?.Information($"CheckUpdate.(without Delta) Result={newInfo.Status}");
                    try
                    {
                        DownloadAndApply(newInfo, progress);
                    }
                    catch (Exception ex2)
                    {
                        Logger?.Error(ex2, "YceUpdater 更新処理中にエラーが発生しました。（deltaを無視しても例外）");
                        throw;
                    }
                }
                catch (Exception exc)
                {
                    Logger?.Error(exc, "YceUpdater 更新処理中にエラーが発生しました");
                    // Rethrowing faults the task, and the failure surfaces as an
                    // AggregateException when Wait is called.
                    throw;
                }
                finally
                {
                    Logger?.Information("YceUpdater End Updating Task.");
                }
            }, TaskCreationOptions.DenyChildAttach);
        }

        public void UpdateAsync(YceUpdaterInfo info)
        {
            // Does nothing while an earlier task is still held, even one that has finished, until
            // Wait clears it.
            if (_updateTask != null)
                return;
            BuildUpdateTask(info);
            // Runs on the thread pool. The caller later calls Wait to see any failure and to allow
            // another update.
            _updateTask.Start(TaskScheduler.Default);
        }

        /// <summary>
        /// 更新処理中ダイアログを出して、更新タスクを実行し、タスクが終わるまでダイアログ表示を続ける
        /// </summary>
        /// <param name="info"></param>
        public void UpdateProgress(YceUpdaterInfo info)
        {
            if (_updateTask != null)
                return;
            var progressForm = ProgressForm.Create(Message.Message_Label_UpdateScreenTitle);
            BuildUpdateTask(info, progressForm);
            // The form was passed to BuildUpdateTask as the progress sink, so ApplyReleases
            // percentages reach the dialog.
            progressForm.ShowDialogWithTaskStart(_updateTask);
            // Rethrows any failure from the task and releases it.
            Wait();
        }


        public void Wait()
        {
            // A faulted task makes this Wait throw an AggregateException before the field is
            // reset.
            _updateTask?.Wait();
            _updateTask = null;
        }

        #endregion

        public void Dispose()
        {
            _sqUpdateManager?.Dispose();
            _sqUpdateManager = null;
            _updateTask?.Dispose();
            _updateTask = null;
        }

        public static void Restart(string restartExeName, string arguments = null)
        {
            // The static form lets callers schedule a restart without an updater instance; any
            // arguments are passed to the relaunched executable.
            UpdateManager.RestartAppWhenExited(restartExeName, arguments);
        }

        /// <summary>
        ///  アンインストールを走らせるのに使う
        /// </summary>
        /// <param name="restartExeName"></param>
        public static void RestartWithLogout(string restartExeName)
        {
            UpdateManager.RestartAppWhenExited(restartExeName, "--logout");
        }

        public void Restart()
        {
            Logger?.Information("Restart app when existed. exe=" + _restartExeName);
            UpdateManager.RestartAppWhenExited(_restartExeName, null);
        }
    } 
}
