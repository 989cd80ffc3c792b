namespace CampaignEditor
{
    public static class YceEnvironmentVariable
    {
        /// <summary>
        /// 管理者版のビルドかどうか (コンパイルシンボル ADMIN_YCE)
        /// </summary>
#if ADMIN_YCE
        public const bool IsAdminYce = true;
#else
        public const bool IsAdminYce = false;
#endif

        /// <summary>
        /// ApplicationId などを置くユーザごとのレジストリキー (HKCU 配下)
        /// </summary>
        public const string RegistrySubKey = @"Software\DorvaNor\CampaignEditor";
    }
}
