// Stand-in for QuestPDF (see Layout.cs): the global settings ResultPdfExporter sets.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType License { get; set; }
    /// <summary>Kept for the caller; this stand-in only ever draws with registered fonts.</summary>
    public static bool UseSystemFonts { get; set; }
    /// <summary>Kept for the caller; a style none of whose families is registered always throws here.</summary>
    public static bool ThrowOnMissingFontFamilies { get; set; }
    /// <summary>Kept for the caller; a character no listed family has is drawn with the first registered family, not refused.</summary>
    public static bool ThrowOnMissingTextGlyphs { get; set; }
}
