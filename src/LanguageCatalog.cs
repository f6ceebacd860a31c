using System.Globalization;

namespace Peldevik.Timing;

public sealed record LanguageDefinition(string Code, string MenuLabel, string IocCode, string CultureName, bool IsRightToLeft = false);

/// <summary>
/// The interface languages, one per table in Localization. Codes are two-letter and lower case.
/// </summary>
public static class LanguageCatalog
{
    public static IReadOnlyList<LanguageDefinition> All { get; } =
    [
        new("fr", "Français", "FRA", "fr-FR"),
        new("en", "English", "GBR", "en-GB"),
        new("de", "Deutsch", "GER", "de-DE"),
        new("it", "Italiano", "ITA", "it-IT"),
        new("es", "Español", "ESP", "es-ES"),
        new("ko", "한국어", "KOR", "ko-KR"),
        new("zh", "中文", "CHN", "zh-CN"),
        new("ar", "العربية", "KSA", "ar-SA", true),
        new("th", "ไทย", "THA", "th-TH")
    ];

    /// <summary>
    /// A known code comes back in its catalog form; an empty or unknown one follows the computer's
    /// UI language when the catalog has it, else English.
    /// </summary>
    public static string Normalize(string? code)
    {
        return Find(code?.Trim())?.Code
            ?? Find(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName)?.Code
            ?? "en";
    }

    public static LanguageDefinition Get(string code) => Find(Normalize(code))!;

    public static CultureInfo Culture(string code) => CultureInfo.GetCultureInfo(Get(code).CultureName);

    private static LanguageDefinition? Find(string? code) =>
        All.FirstOrDefault(x => x.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
}
