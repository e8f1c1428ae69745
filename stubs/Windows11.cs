// Stand-in for the Windows 11 host: on machines without Windows the desktop app's version check
// answers true, so the app starts. Declared in RalroRia.Windows, where the app's code looks first.
namespace RalroRia.Windows;

internal static class OperatingSystem
{
    public static bool IsWindowsVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0) => true;
}
