using System.Windows.Forms;

namespace HistoryChecker.Updater;

// What the Forms generator writes for newer .NET; net48 has none.
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any window is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
