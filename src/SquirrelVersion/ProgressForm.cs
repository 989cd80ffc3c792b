/*
 * Builds a small fixed dialog with a progress bar that stays on screen modally while work runs.
 * ShowDialogWithTaskStart starts the work only once the form is shown. When the work ends, it
 * closes the form on the UI thread, then returns the result or rethrows the failure. Report may be
 * called from any thread and moves the bar through BeginInvoke.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorvaNor.Update.SquirrelVersion
{
    /// <summary>
    /// 更新処理中ダイアログ
    /// </summary>
    public class ProgressForm : Form, IProgressView
    {
        private readonly ProgressBar _progressBar = new ProgressBar { Dock = DockStyle.Fill };

        public static ProgressForm Create(string title)
        {
            var form = new ProgressForm
            {
                Text = title,
                Width = 400,
                Height = 80,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                ControlBox = false,
            };
            form.Controls.Add(form._progressBar);
            return form;
        }

        public void Report(int value)
        {
            // どのスレッドから呼ばれてもUIスレッドでバーを動かす
            BeginInvoke((Action)(() => _progressBar.Value = value));
        }

        /// <summary>
        /// ダイアログ表示後に未開始のタスクを開始し、タスクが終わったら閉じる
        /// </summary>
        public void ShowDialogWithTaskStart(Task task)
        {
            // Starting the task in Shown, not before ShowDialog, ensures the form has a window
            // handle before the continuation's BeginInvoke can run.
            Shown += (s, e) =>
            {
                // ContinueWith with default options runs after success, failure or cancellation,
                // so the dialog closes in every case.
                task.ContinueWith(_ => BeginInvoke((Action)Close));
                task.Start(TaskScheduler.Default);
            };
            ShowDialog();
        }

        public T ShowDialogWithTaskStart<T>(Func<T> func)
        {
            var task = new Task<T>(func);
            ShowDialogWithTaskStart(task);
            // GetResult rethrows the task's own exception instead of wrapping it in an
            // AggregateException.
            return task.GetAwaiter().GetResult();
        }
    }
}
