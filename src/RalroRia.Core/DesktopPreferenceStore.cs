using System.Text.Json;

namespace RalroRia.Core;

public sealed record DesktopPreferences(string Language);

/// <summary>The desktop window's settings file.</summary>
public sealed class DesktopPreferenceStore(string path)
{
    /// <summary>The saved preferences; a missing or unreadable file or an unknown language gives "system".</summary>
    public DesktopPreferences Load()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<DesktopPreferences>(File.ReadAllText(path));
            if (saved?.Language is { } language && DesktopLocalization.Languages.Contains(language)) return saved;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        return new DesktopPreferences("system");
    }

    public void Save(DesktopPreferences preferences)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(preferences));
    }
}
