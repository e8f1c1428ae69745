/*
 * Holds the app's current localization and language choice, starting as "system" until Initialize
 * applies the language stored in preferences.json under local app data. Get formats keys through
 * the current localization.
 */
using RalroRia.Core;

namespace RalroRia.Windows;

internal static class AppText
{
    public static DesktopPreferenceStore Store { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroRia", "preferences.json"));
    public static string Selection { get; private set; } = "system";
    public static DesktopLocalization Current { get; private set; } = new("system");
    public static void Initialize() => Select(Store.Load().Language);
    public static void Select(string value) { Selection = value; Current = new(value); }
    public static string Get(string key, params object[] arguments) => Current.Get(key, arguments);
    /// <summary>
    /// Maps known Bluetooth diagnostic texts to localization keys; any other status shows as
    /// unavailable.
    /// </summary>
    public static string Bluetooth(string diagnosticStatus) => Get(diagnosticStatus switch
    {
        "Bluetooth starting" => "btStarting",
        "Bluetooth ready" => "btReady",
        "Bluetooth hosting unsupported; use Wi-Fi" => "btUnsupported",
        _ => "btUnavailable"
    });
}
