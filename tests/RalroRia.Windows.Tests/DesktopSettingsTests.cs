/*
 * Checks that desktop preferences round-trip through a JSON file and fall back to "system" when
 * the file is missing, unparsable or names an unsupported language. Also checks that every
 * translation holds every English key.
 */
using RalroRia.Core;

namespace RalroRia.Windows.Tests;

public sealed class DesktopSettingsTests
{
    [Fact]
    public void PreferencesSurviveAReloadAndFallBackToSystem()
    {
        var path = Path.Combine(Path.GetTempPath(), "ralroria-" + Guid.NewGuid().ToString("N"), "preferences.json");
        var store = new DesktopPreferenceStore(path);
        Assert.Equal("system", store.Load().Language);
        store.Save(new DesktopPreferences("hi"));
        Assert.Equal("hi", new DesktopPreferenceStore(path).Load().Language);
        // "tlh" is not among the languages, so it reads back as "system" rather than as saved.
        store.Save(new DesktopPreferences("tlh"));
        Assert.Equal("system", store.Load().Language);
        File.WriteAllText(path, "{ not json");
        Assert.Equal("system", store.Load().Language);
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    [Fact]
    public void EveryLanguageHoldsEveryEnglishKey()
    {
        var english = DesktopLocalization.Texts["en"];
        // Languages starts with one entry that has no text table (the system choice), followed by
        // the Texts keys in the same order.
        Assert.Equal(DesktopLocalization.Languages.Skip(1), DesktopLocalization.Texts.Keys);
        foreach (var language in DesktopLocalization.Texts.Values)
            Assert.Empty(english.Keys.Except(language.Keys));
        // Get fills the count 2 into the Russian "connected" text.
        Assert.Equal("Подключено устройств: 2", new DesktopLocalization("ru").Get("connected", 2));
    }
}
