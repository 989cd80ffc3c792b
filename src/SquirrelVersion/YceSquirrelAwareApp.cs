/*
 * Reacts to the Squirrel installer lifecycle events passed on the command line. On install and on
 * update it creates Start menu and desktop shortcuts, a Start menu link that opens the log folder
 * in Explorer, and a per-user registry GUID. On uninstall it removes all of these and invokes the
 * caller's data cleanup, and on first run it launches the app. The return value tells whether any
 * handler ran, so the caller can tell a lifecycle launch from a normal start.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Squirrel;
using CampaignEditor;
using Serilog;
using Squirrel.Shell;
using System.Reflection;

namespace DorvaNor.Update.SquirrelVersion
{

    public static class YceSquirrelAwareApp
    {
        public const string RegistryKeyApplicationId = "ApplicationId";
        /// <summary>
        /// Fixed once per process from IsAdminYce, so each build creates and removes only its own
        /// link name inside the shared company folder.
        /// </summary>
        static readonly string LogFolderLinkName = YceEnvironmentVariable.IsAdminYce ? "Log_AdminYCE" : "Log";

        /// <summary>
        /// HandleEvents
        /// </summary>
        /// <param name="startExeName">restartExeName</param>
        /// <param name="updateUrl"></param>
        /// <param name="logger"></param>
        /// <param name="logFolderPath"></param>
        /// <returns>ハンドルしたかどうか</returns>
        /// <remarks>
        /// Exit() は EXEを抜けてしまうためtry catch API 通信に失敗したらログ出しだけして続行
        /// アンインストール時はDLフォルダも削除する
        /// </remarks>
        public static bool HandleEvents(string startExeName, string updateUrl, Action dataRemove
            , ILogger logger = null, string logFolderPath = null)
        {
            // Each handler lambda sets this flag. If none runs, as on an ordinary launch, the
            // method returns false.
            var isHandle = false;
            try
            {
                // The manager is used only for the shortcut calls inside the handlers, and it is
                // disposed when the Squirrel dispatch returns.
                using (var mgr = new UpdateManager(updateUrl))
                {
                    SquirrelAwareApp.HandleEvents(
                        // インストール時にアプリケーションのショートカットを作成
                        v =>
                        {
                            isHandle = true;
                            logger?.Information("SquirrelAwareApp.HandleEvents.InitialInstall");
                            logger?.Information("Create Shortcut.");
                            // updateOnly is false here, so missing shortcuts are created. The
                            // update handler passes true, so there only shortcuts that already
                            // exist are refreshed.
                            mgr.CreateShortcutsForExecutable(startExeName, ShortcutLocation.StartMenu, false, null, null);
                            CreateLogFolderLinkAtStartMenu(logFolderPath);
                            mgr.CreateShortcutsForExecutable(startExeName, ShortcutLocation.Desktop, false, null, null);
                            RegisterApplicationId();
                        },
                        // アプリケーションの更新時に起動され、ショートカットを再作成します
                        // スタートメニューは要らない気がするけど作っとく
                        v =>
                        {
                            isHandle = true;
                            logger?.Information("SquirrelAwareApp.HandleEvents.AppUpdate");
                            logger?.Information("Update Shortcut.");
                            mgr.CreateShortcutsForExecutable(startExeName, ShortcutLocation.StartMenu, true, null, null);
                            CreateLogFolderLinkAtStartMenu(logFolderPath);
                            mgr.CreateShortcutsForExecutable(startExeName, ShortcutLocation.Desktop, true, null, null);
                            RegisterApplicationId();
                        }, 
                        null,
                        // アンインストールしています、ショートカットを削除します
                        v =>
                        {
                            isHandle = true;
                            logger?.Information("SquirrelAwareApp.HandleEvents.AppUninstall");
                            logger?.Information("Remove Shortcut.");
                            mgr.RemoveShortcutsForExecutable(startExeName, ShortcutLocation.StartMenu);
                            // Removes the log link, and also its folder if that folder is then
                            // empty. Failures here are only logged, so the remaining uninstall
                            // steps still run.
                            RemoveLogFolderLinkAtStartMenu(logger);
                            mgr.RemoveShortcutsForExecutable(startExeName, ShortcutLocation.Desktop);
                            dataRemove?.Invoke();
                            RemoveRegistrySubKey();
                        },
                        // 初回起動の時にアプリケーションを起動します
                        () =>
                        {
                            isHandle = true;
                            logger?.Information("SquirrelAwareApp.HandleEvents.FirstRun");
                            if (!File.Exists(startExeName))
                            {
                                logger?.Error($"{startExeName} NotFound");
                                return;
                            }
                            System.Diagnostics.Process.Start(startExeName);
                        }
                    );
                }
            }
            catch (Exception exc)
            {
                logger?.Error(exc, "YceSquirrelAwareApp.HandleEventsで例外が発生。 updateUrl={updateUrl}", updateUrl);
            }
            // A handler that fails partway still reports true, because isHandle is set before any
            // of its work.
            return isHandle;
        }

        private static void CreateLogFolderLinkAtStartMenu(string logFolderPath)
        {
            CreateShortcut(logFolderPath, LinkFilePath(GetCompanyName(), LogFolderLinkName));
        }
        private static void RemoveLogFolderLinkAtStartMenu(ILogger logger)
        {
            try
            {
                var linkFilePath = LinkFilePath(GetCompanyName(), LogFolderLinkName);
                var linkParentFolderPath = Path.GetDirectoryName(linkFilePath);
                File.Delete(linkFilePath);
                // The company folder is deleted only when it is empty, so other shortcuts placed
                // there are kept. File.Delete does not throw when the link is already gone from an
                // existing folder.
                if (linkParentFolderPath != null && !Directory.EnumerateFileSystemEntries(linkParentFolderPath).Any())
                    Directory.Delete(linkParentFolderPath);
            }
            catch (Exception exc)
            {
                logger?.Error(exc, "スタートメニューのログフォルダショートカットの削除で例外が発生。");
            }
        }

        public static string GetCompanyName()
        {
            // The cast result is dereferenced directly, so the entry assembly must carry an
            // AssemblyCompanyAttribute.
            return ((AssemblyCompanyAttribute) Attribute.GetCustomAttribute(Assembly.GetEntryAssembly(), typeof(AssemblyCompanyAttribute))).Company;
        }

        private static string LinkFilePath(string companyName, string linkFileName)
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs",
                companyName,
                linkFileName + ".lnk"
            );
        }
        public static void CreateShortcut(string targetPath, string linkFilePath)
        {
            // The link targets Explorer with the folder path as its argument, so opening the link
            // shows the folder instead of running a program.
            var shell = new ShellLink {
                Target = @"%windir%\explorer.exe",
                Arguments = targetPath
            };
            shell.Save(linkFilePath);
        }

        private static void RegisterApplicationId()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(YceEnvironmentVariable.RegistrySubKey))
                {
                    if (key == null)
                        return;
                    // A stored value that parses as a GUID is kept, so the ID stays the same
                    // across updates. A missing value reads as null and fails TryParse, so a new
                    // GUID is written.
                    if (Guid.TryParse((string)key.GetValue(RegistryKeyApplicationId), out _))
                        return;
                    // The "B" format writes the GUID with hyphens inside braces.
                    key.SetValue(RegistryKeyApplicationId, Guid.NewGuid().ToString("B"));
                }
            }
            catch (Exception)
            {
                // ID生成・登録に失敗してもログ送信ができないだけなので無視する
                // AdminYCEではアクセスできないので、無視する
            }
        }
        /// <summary>
        /// ApplicationIDのアプリケーションレジストリごと削除
        /// </summary>
        private static void RemoveRegistrySubKey()
        {
            try
            {
                // Deletes the whole subkey rather than only the ID value, so anything else stored
                // under it is removed as well.
                Registry.CurrentUser.DeleteSubKeyTree(YceEnvironmentVariable.RegistrySubKey);
            }
            catch (Exception)
            {
               // キーが無かったり環境次第で失敗するかも知れないが、IDが無いだけの話
               // ログ送信がされないだけなので無視する
            }
        }
    }
}
