/*
 * Holds the update dialog's title text, which is "Updating".
 */
namespace CampaignEditor.Models.Messages.SponsoredSearch
{
    public static class Message
    {
        /// <summary>更新処理中ダイアログのタイトル</summary>
        public static string Message_Label_UpdateScreenTitle => "Updating";
    }
}
