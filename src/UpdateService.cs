/*
 * Checks a remote JSON manifest for a newer release. CheckAsync downloads the manifest,
 * deserializes it into UpdateInfo, and returns it only when its version is higher than the running
 * assembly's. A network error, the 3-second timeout or bad JSON all yield null, the same result as
 * no update.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Peldevik.Timing;

internal static class UpdateService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private const string ManifestUrl = "https://updates.example/timecontrol/downloads/update.json";

    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var info = JsonSerializer.Deserialize<UpdateInfo>(
                await Http.GetStringAsync(ManifestUrl),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var current = typeof(UpdateService).Assembly.GetName().Version ?? new Version();
            return info != null && Version.TryParse(info.Version, out var latest) && latest > current ? info : null;
        }
        catch { return null; }
    }
}

internal sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string DownloadUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
    public Dictionary<string, string> NotesByLanguage { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Looks for notes in the normalized language first, then in "en", then falls back to Notes.
    /// Blank entries are skipped, and keys match case-insensitively.
    /// </summary>
    public string GetNotes(string language)
    {
        language = LanguageCatalog.Normalize(language);
        if (NotesByLanguage.TryGetValue(language, out var notes) && !string.IsNullOrWhiteSpace(notes)) return notes;
        return NotesByLanguage.TryGetValue("en", out notes) && !string.IsNullOrWhiteSpace(notes) ? notes : Notes;
    }
}
