/*
 * Entry point that allows one running copy per user name and requires Windows 11 (build 22000 or
 * later). It then runs MainForm and reports any startup exception through StartupTrace and a
 * message box.
 */
namespace RalroRia.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        StartupTrace.Configure(args);
        StartupTrace.Mark("process-started");
        // The Local\ prefix scopes the mutex to the current session. A second launch sees created
        // as false and exits silently.
        using var mutex = new Mutex(
            true, "Local\\RalroRia-" + Environment.UserName, out var created);
        if (!created) return;
        ApplicationConfiguration.Initialize();
        AppText.Initialize();
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            MessageBox.Show(
                AppText.Get("requiresWindows11"),
                "RalroRia");
            return;
        }
        try { Application.Run(new MainForm(args)); }
        catch (Exception error)
        {
            StartupTrace.Failed(error);
            MessageBox.Show(
                AppText.Get("startFailed"),
                "RalroRia",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }
}
