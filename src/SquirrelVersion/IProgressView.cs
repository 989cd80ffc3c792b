using System;

namespace DorvaNor.Update.SquirrelVersion
{
    public interface IProgressView : IProgress<int>
    {
        /// <summary>
        /// ダイアログを出して func をタスクで実行し、終わったら閉じて結果を返す (失敗はそのまま投げる)
        /// </summary>
        T ShowDialogWithTaskStart<T>(Func<T> func);
    }
}
