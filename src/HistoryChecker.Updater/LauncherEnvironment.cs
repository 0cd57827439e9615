using System;
using System.Reflection;

namespace HistoryChecker.Updater;

internal static class LauncherEnvironment
{
    // Found before Polyfill's Environment.ProcessPath, which under Mono is the runtime (mono-sgen), not the launcher.
    extension(Environment)
    {
        // Null when the process has no managed entry assembly.
        internal static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
