// Stand-in for Squirrel.Windows (no registry serves it here): only what src/ calls.
using System;
using System.Collections.Generic;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        /// <summary>
        /// Calls the callback that the process's command line asks for, then returns to the caller.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppObsoleted = null, Action<Version> onAppUninstall = null, Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs();
            if (args.Length == 2 && args[1] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }
            if (args.Length < 3)
                return;
            var callbacks = new Dictionary<string, Action<Version>>
            {
                { "--squirrel-install", onInitialInstall },
                { "--squirrel-updated", onAppUpdate },
                { "--squirrel-obsolete", onAppObsoleted },
                { "--squirrel-uninstall", onAppUninstall },
            };
            if (callbacks.TryGetValue(args[1], out var callback))
                callback?.Invoke(new Version(args[2]));
        }
    }
}
