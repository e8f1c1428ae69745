/*
 * Keeps this product's uninstall registration and startup command under the given root key, with a
 * JSON copy of the registration in RalroRiaState beside the visible uninstall values. Read
 * classifies the branch as this product's, absent or foreign. Write and Remove call Read first, so
 * they never take over or delete another product's entry. Write ensures the shortcut after writing
 * the values, and Remove deletes it before deleting them.
 */
using System.IO;
using System.Text.Json;
using RalroRia.Setup;

namespace RalroRia.Maintenance;

/// <summary>
/// Owns the uninstall values listed in Values, the RalroRia startup value and, when given, the Start
/// menu shortcut.
/// </summary>
public sealed class UserRegistration : IInstallationRegistry
{
    /// <summary>
    /// These are the values this class owns. Remove deletes only these, and Read treats the branch
    /// as absent only when none of them is set.
    /// </summary>
    private static readonly string[] Values = [
        "RalroRiaState", "RalroRiaProduct", "DisplayName", "DisplayVersion", "InstallLocation", "UninstallString",
        "QuietUninstallString", "Publisher", "URLInfoAbout", "HelpLink", "NoModify", "NoRepair" ];
    private Microsoft.Win32.RegistryKey root;
    private string branch, startupBranch;
    private OwnedShortcut? shortcut;
    internal System.Action? AfterStateWrite { get; set; }
    public UserRegistration(Microsoft.Win32.RegistryKey root, string branch, string startupBranch, OwnedShortcut? shortcut = null)
    { this.root = root; this.branch = branch; this.startupBranch = startupBranch; this.shortcut = shortcut; }

    public Registration? Read()
    {
        using var key = root.OpenSubKey(branch);
        if (key is null) return null;
        // RalroRiaState, when present, decides everything. A non-string value, over 8192
        // characters, unparsable JSON or another product's state all throw rather than count as
        // absent.
        if (key.GetValue("RalroRiaState") is { } state)
        {
            if (state is not string json || json.Length > 8192) throw new InvalidDataException("Invalid uninstall registration");
            try {
                var registration = JsonSerializer.Deserialize<Registration>(json);
                if (registration is null || registration.Product != Installation.Product) throw new InvalidDataException("Foreign uninstall registration");
                return registration;
            } catch (JsonException x) { throw new InvalidDataException("Invalid uninstall registration", x); }
        }
        string? product = key.GetValue("RalroRiaProduct") as string;
        // Without RalroRiaState, a key holding only DisplayName from another program has no
        // RalroRiaProduct but is not empty, so it is rejected as foreign instead of being read as
        // absent.
        if (product is null && Values.All(name => key.GetValue(name) is null)) return null;
        string? directory = key.GetValue("InstallLocation") as string, version = key.GetValue("DisplayVersion") as string;
        if (product != Installation.Product || directory is null || version is null) throw new InvalidDataException("Foreign uninstall registration");
        return new Registration(product, version, directory);
    }

    public void Write(Registration registration)
    {
        var old = Read();
        // Overwriting is allowed only for the same product in the same directory, compared
        // case-insensitively; a changed directory throws.
        if (old is not null && (old.Product != registration.Product || !string.Equals(old.Directory, registration.Directory, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Foreign uninstall registration");
        using var key = root.CreateSubKey(branch, true)!;
        // Written before visible values so a failed value write still owns its
        // cleanup and any future upgrade can still recognize the owner.
        key.SetValue("RalroRiaState", JsonSerializer.Serialize(registration));
        AfterStateWrite?.Invoke();
        key.SetValue("RalroRiaProduct", Installation.Product);
        key.SetValue("DisplayName", "RalroRia");
        key.SetValue("DisplayVersion", registration.Version);
        key.SetValue("InstallLocation", registration.Directory);
        key.SetValue("UninstallString", '"' + Path.Combine(registration.Directory, "Uninstall.exe") + '"');
        key.SetValue("QuietUninstallString", '"' + Path.Combine(registration.Directory, "Uninstall.exe") + "\" /S");
        key.SetValue("Publisher", "Sample Vendor");
        key.SetValue("URLInfoAbout", "https://product.example/");
        key.SetValue("HelpLink", "https://product.example/support/");
        key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        shortcut?.Ensure();
    }

    public void Restore(Registration? registration) { if (registration is null) Remove(); else Write(registration); }

    public void Remove()
    {
        // Read throws on a foreign entry, so Remove stops before deleting anything that is not
        // this product's.
        if (Read() is null) return;
        shortcut?.Remove();
        using (var key = root.OpenSubKey(branch, true))
            foreach (var name in Values) key!.DeleteValue(name, false);
        using var empty = root.OpenSubKey(branch);
        // The branch key itself is deleted only when nothing else is left in it; other values or
        // subkeys keep it in place. The read handle is disposed before the delete.
        if (empty is not null && empty.ValueCount == 0 && empty.SubKeyCount == 0)
        {
            empty.Dispose(); root.DeleteSubKey(branch, false);
        }
    }


    public string? ReadStartup()
    {
        using var key = root.OpenSubKey(startupBranch);
        object? value = key?.GetValue("RalroRia");
        // A startup value that exists but is not a string is reported as a fixed marker string
        // rather than null, so callers do not mistake it for an absent value.
        return value is null or string ? (string?)value : "<foreign-startup-value>";
    }

    public void WriteStartup(string? command)
    {
        using var key = root.CreateSubKey(startupBranch, true)!;
        // A null command deletes the startup value, and deleting a missing value is not an error.
        if (command is null) key.DeleteValue("RalroRia", false);
        else key.SetValue("RalroRia", command, Microsoft.Win32.RegistryValueKind.String);
    }
}
