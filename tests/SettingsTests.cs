/*
 * Tests language-code normalization against the catalog, a settings round trip through
 * SettingsStore including the backup of an unreadable file, and the language fallback for update
 * notes.
 */
using System.Globalization;

namespace Peldevik.Timing.Tests;

public class SettingsTests
{
    [Fact]
    public void LanguageCodesNormalizeToTheCatalog()
    {
        // The fallback is the machine's UI language when the catalog has it, otherwise "en".
        var machine = LanguageCatalog.All.Any(x => x.Code == CultureInfo.InstalledUICulture.TwoLetterISOLanguageName)
            ? CultureInfo.InstalledUICulture.TwoLetterISOLanguageName : "en";

        // The code is trimmed and lowercased before lookup. Empty and unknown codes both fall
        // back.
        Assert.Equal("de", LanguageCatalog.Normalize(" DE "));
        Assert.Equal(machine, LanguageCatalog.Normalize(""));
        Assert.Equal(machine, LanguageCatalog.Normalize("xx"));
        Assert.True(LanguageCatalog.Get("AR").IsRightToLeft);
        Assert.Equal("th-TH", LanguageCatalog.Culture("th").Name);
    }

    [Fact]
    public void SettingsSurviveSaveAndLoadAndACorruptFileIsKept()
    {
        var settings = new AppSettings { TrackName = "Circuit test", Language = "it" };
        settings.Park.Add(new KartEntry { KartNumber = "7", Transponder = "004521" });
        settings.TimingChannels.Add(new TimingChannelMapping { StopwatchNumber = 2, Role = TimingChannelRole.PitExit, Channel = "B02" });

        SettingsStore.Save(settings);
        var loaded = SettingsStore.Load();

        Assert.Equal(("Circuit test", "it", "004521"), (loaded.TrackName, loaded.Language, loaded.Park.Single().Transponder));
        Assert.Equal((2, TimingChannelRole.PitExit, "B02"), (loaded.TimingChannels[0].StopwatchNumber, loaded.TimingChannels[0].Role, loaded.TimingChannels[0].Channel));
        // The loaded settings hold eight stopwatches even though the test added none.
        Assert.Equal(8, loaded.Stopwatches.Count);

        var path = Path.Combine(SettingsStore.DirectoryPath, "settings.json");
        // Truncated JSON makes Load return defaults, and the next Save keeps the unreadable text
        // in settings.json.bak before writing.
        File.WriteAllText(path, "{ \"TrackName\": ");
        Assert.Empty(SettingsStore.Load().Park);
        SettingsStore.Save(new AppSettings());
        Assert.Equal("{ \"TrackName\": ", File.ReadAllText(path + ".bak"));
    }

    [Fact]
    public void UpdateNotesFallBackToEnglishThenToPlainNotes()
    {
        // The dictionary ignores case, and the whitespace-only German note counts as missing.
        var info = new UpdateInfo { Notes = "plain", NotesByLanguage = new(StringComparer.OrdinalIgnoreCase) { ["en"] = "english", ["de"] = " " } };

        Assert.Equal("english", info.GetNotes("de"));
        // Thanks to the comparer, "DE" replaces the "de" entry.
        info.NotesByLanguage["DE"] = "deutsch";
        Assert.Equal("deutsch", info.GetNotes("de"));
        info.NotesByLanguage.Remove("en");
        Assert.Equal("plain", info.GetNotes("fr"));
    }
}
