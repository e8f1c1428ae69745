/*
 * Manages a "RalroRia" value in the current user's Windows Run key that launches this executable
 * at logon. Autostart exposes one shared UserAutostart bound to HKCU and the current process path.
 * UserAutostart changes the value only when it is absent or already points at that exact
 * executable.
 */
using Microsoft.Win32;

namespace RalroRia.Windows;

internal static class Autostart
{
    private static readonly UserAutostart Service = new(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run", Environment.ProcessPath);
    public static bool Supported => Service.Supported;
    public static bool Enabled => Service.Enabled;

    public static void Set(bool enabled) => Service.Set(enabled);
}

internal sealed class UserAutostart(RegistryKey root, string keyPath, string? executable)
{
    private const string ValueName = "RalroRia";
    /// <summary>
    /// False when the process is not RalroRia.exe, for example when run through another host.
    /// </summary>
    public bool Supported => string.Equals(Path.GetFileName(executable), "RalroRia.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts only a quoted, fully qualified path to RalroRia.exe that equals this executable,
    /// ignoring case. For example, "\"C:\\Apps\\RalroRia.exe\"" passes, while a trailing argument
    /// fails because the last character must be a quote.
    /// </summary>
    private bool Owned(string? command) => command is [ '"', _, .., '"' ]
        && command[1..^1].All(c => c is not ('\0' or '\n' or '\r' or '"'))
        && Path.IsPathFullyQualified(command[1..^1]) && string.Equals(Path.GetFileName(command[1..^1]), "RalroRia.exe", StringComparison.OrdinalIgnoreCase)
        && string.Equals(command[1..^1], executable, StringComparison.OrdinalIgnoreCase);

    public bool Enabled { get { using var key = root.OpenSubKey(keyPath); return Owned(key?.GetValue(ValueName) as string); } }
    public void Set(bool enabled)
    {
        if (!Supported || executable is null || !File.Exists(executable)) throw new InvalidOperationException("Installed executable required");
        using var key = root.CreateSubKey(keyPath, true)!;
        var existing = key.GetValue(ValueName);
        // Throws rather than overwrite or delete a value that points elsewhere.
        if (existing is not null && !Owned(existing as string)) throw new InvalidOperationException("Startup entry is not owned by RalroRia");
        // The path is quoted so that paths containing spaces launch correctly and later pass
        // Owned.
        if (enabled) key.SetValue(ValueName, $"\"{executable}\"", RegistryValueKind.String);
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
