/*
 * Outcome of one update check, reported as the update info's Status.
 */
namespace DorvaNor.Update.SquirrelVersion
{
    public enum YceUpdateStatus
    {
        /// <summary>更新確認ができなかった (タイムアウト、通信エラー)</summary>
        Unknown,
        NoUpdate,
        /// <summary>必須の更新がある</summary>
        RequiredUpdate,
        /// <summary>必須ではない更新がある</summary>
        NotRequiredUpdate,
    }
}
