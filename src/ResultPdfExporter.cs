/*
 * Writes race timing results to a PDF file with QuestPDF. Export merges the sector names from the
 * configuration, the standings and the laps. It then adds a standings section, a lap-by-lap
 * section, or a single placeholder page when neither is chosen. Every section shares the same page
 * setup, header and footer. Fonts are registered once from embedded resources before any document
 * is built. The table helpers share row striping, best-time highlighting and the m:ss.mmm time
 * format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Peldevik.Timing;

public static class ResultPdfExporter
{
    /// <summary>
    /// Best is the background for highlighted best-lap cells, and Stripe is the background for odd
    /// body rows. Accent draws the rules under the header, above the footer, under column headings
    /// and beside category titles.
    /// </summary>
    private const string Dark = "#101820", DarkAlt = "#1A2431", Stripe = "#E9EDF2", Border = "#C8D0DA", Accent = "#FF5A2A", Best = "#D9F2DF";
    /// <summary>
    /// FontLock guards _fontsRegistered, so concurrent exports register the embedded fonts only
    /// once.
    /// </summary>
    private static readonly object FontLock = new();
    private static bool _fontsRegistered;
    /// <summary>
    /// This list is the default font family list for every page, so glyphs missing from the first
    /// family can be drawn from later ones. Because missing families throw, each name must match a
    /// font registered from the embedded resources.
    /// </summary>
    private static readonly string[] FontFamilies =
    {
        "Noto Sans Mono", "Noto Sans Arabic", "Noto Sans Hebrew", "Noto Sans Thai",
        "Noto Sans Khmer", "Noto Sans Georgian", "Noto Sans Mono CJK SC"
    };

    /// <summary>
    /// Builds the whole document and writes it to path. The sector list computed here is shared by
    /// both tables, so every row has the same sector columns.
    /// </summary>
    public static void Export(string path, string track, PlannedSession session, IReadOnlyList<Standing> standings, IReadOnlyList<LapRecord> laps, bool includeStandings, bool includeLaps, bool byCategory = false, string language = "fr", IReadOnlyList<string>? configuredSectors = null, bool includePitStops = false)
    {
        EnsurePdfEngine();
        language = LanguageCatalog.Normalize(language);
        var languageDefinition = LanguageCatalog.Get(language);
        var culture = LanguageCatalog.Culture(language);
        // Configured sectors come first, then sector keys seen on standings, then those seen on
        // laps. Blank names are dropped, and names differing only by case keep their first
        // spelling. For example, configured ["S1"] plus standing keys "s1" and "S2" gives ["S1",
        // "S2"].
        var sectors = (configuredSectors ?? Array.Empty<string>()).Concat(standings.SelectMany(x => x.SectorMilliseconds?.Keys ?? Array.Empty<string>()))
            .Concat(laps.SelectMany(x => x.SectorMilliseconds?.Keys ?? Array.Empty<string>()))
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        Document.Create(document =>
        {
            if (includeStandings)
            {
                // The section title is localised and then uppercased with the language's culture,
                // so casing follows that language's rules.
                var section = (byCategory ? Localization.T("Classement par catégorie", language) : Localization.T("CLASSEMENT", language)).ToUpper(culture);
                document.Page(page =>
                {
                    ConfigurePage(page, languageDefinition.IsRightToLeft);
                    page.Header().Element(container => ComposeHeader(container, track, session, section, culture));
                    page.Content().PaddingTop(8).Element(container => ComposeStandings(container, standings, sectors, session.RequiredPitStops, includePitStops, byCategory, language, culture));
                    page.Footer().Element(ComposeFooter);
                });
            }

            if (includeLaps)
            {
                var section = Localization.T("Tour par tour", language).ToUpper(culture);
                document.Page(page =>
                {
                    ConfigurePage(page, languageDefinition.IsRightToLeft);
                    page.Header().Element(container => ComposeHeader(container, track, session, section, culture));
                    page.Content().PaddingTop(8).Element(container => ComposeLaps(container, laps, sectors, language, culture));
                    page.Footer().Element(ComposeFooter);
                });
            }

            // When neither section is selected, this page keeps the PDF from being empty.
            if (!includeStandings && !includeLaps)
                document.Page(page =>
                {
                    ConfigurePage(page, languageDefinition.IsRightToLeft);
                    page.Header().Element(container => ComposeHeader(container, track, session, "PELDEVIK", culture));
                    page.Content().AlignMiddle().AlignCenter().Text(Localization.T("Aucune donnée sélectionnée.", language)).FontSize(14).FontColor("#657080");
                    page.Footer().Element(ComposeFooter);
                });
        }).WithMetadata(new DocumentMetadata { Title = $"{track} - {session.Name}", Author = "PELDEVIK", Subject = "TimeControl 1" }).GeneratePdf(path);
    }

    /// <summary>
    /// Registers the fonts under the lock with a check-and-set. The flag is set only after every
    /// font stream has been registered. If a registration throws, the flag stays false and the next
    /// export tries the whole loop again.
    /// </summary>
    private static void EnsurePdfEngine()
    {
        lock (FontLock)
        {
            if (_fontsRegistered) return;
            // System fonts are disabled and missing families or glyphs throw. Text that the
            // embedded fonts can't draw therefore fails the export instead of rendering with
            // another font.
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.UseSystemFonts = false;
            QuestPDF.Settings.ThrowOnMissingFontFamilies = true;
            QuestPDF.Settings.ThrowOnMissingTextGlyphs = true;
            var assembly = typeof(ResultPdfExporter).Assembly;
            // Only manifest resources whose names contain ".Assets.Fonts." and end in .ttf or
            // .otf, in any case, are registered.
            foreach (var resource in assembly.GetManifestResourceNames()
                         .Where(x => x.Contains(".Assets.Fonts.", StringComparison.OrdinalIgnoreCase)
                             && (x.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || x.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))))
            {
                // A resource name listed by the assembly that yields no stream is treated as an
                // error. Each stream is disposed once its font has been registered.
                using var stream = assembly.GetManifestResourceStream(resource) ?? throw new InvalidOperationException("Embedded font not found: " + resource);
                FontManager.RegisterFontFromStream(stream);
            }
            _fontsRegistered = true;
        }
    }

    /// <summary>
    /// Pages are landscape A4 with 8pt default text. The language decides whether content flows
    /// right to left.
    /// </summary>
    private static void ConfigurePage(PageDescriptor page, bool rightToLeft)
    {
        page.Size(PageSizes.A4.Landscape()); page.MarginHorizontal(20); page.MarginVertical(18);
        page.DefaultTextStyle(style => style.FontFamily(FontFamilies).FontSize(8).FontColor("#16202C"));
        if (rightToLeft) page.ContentFromRightToLeft(); else page.ContentFromLeftToRight();
    }

    private static void ComposeHeader(IContainer container, string track, PlannedSession session, string section, CultureInfo culture) => container.Column(column =>
    {
        column.Item().Background(Dark).PaddingHorizontal(12).PaddingVertical(8).Row(row =>
        {
            row.RelativeItem().Text("PELDEVIK TimeControl 1").Bold().FontSize(13).FontColor(Colors.White);
            row.RelativeItem().AlignRight().Text(section).SemiBold().FontSize(11).FontColor("#FFD45A");
        });
        column.Item().BorderBottom(2, Unit.Point).BorderColor(Accent).PaddingHorizontal(4).PaddingVertical(6).Row(row =>
        {
            row.RelativeItem(2).Text(track).SemiBold().FontSize(11);
            // The "g" format gives the culture's short date and short time.
            row.RelativeItem(3).AlignRight().Text(session.Name + " - " + session.ScheduledAt.ToString("g", culture)).FontSize(9).FontColor("#4A5666");
        });
    });

    /// <summary>
    /// The footer is forced left to right, so the page counter reads "current / total" even on
    /// right-to-left pages.
    /// </summary>
    private static void ComposeFooter(IContainer container) => container.ContentFromLeftToRight().BorderTop(1, Unit.Point).BorderColor(Accent).PaddingTop(5).Row(row =>
    {
        row.RelativeItem().Text("Timekeeping software by www.timekeeping-vendor.example").FontSize(7).FontColor("#5D6876");
        row.ConstantItem(70).AlignRight().Text(text =>
        {
            text.CurrentPageNumber().FontSize(7).FontColor("#5D6876");
            text.Span(" / ").FontSize(7).FontColor("#5D6876");
            text.TotalPages().FontSize(7).FontColor("#5D6876");
        });
    });

    /// <summary>
    /// An empty list produces a centred message instead of a table. Otherwise the standings become
    /// either one table or one table per category.
    /// </summary>
    private static void ComposeStandings(IContainer container, IReadOnlyList<Standing> standings, IReadOnlyList<string> sectors, int requiredPitStops, bool includePitStops, bool byCategory, string language, CultureInfo culture)
    {
        if (standings.Count == 0) { container.AlignCenter().PaddingTop(35).Text(Localization.T("Aucune donnée sélectionnée.", language)).FontSize(13).FontColor("#657080"); return; }
        container.Column(column =>
        {
            if (byCategory)
            {
                // Blank classes are grouped under a localised "no category" label. Groups are
                // sorted by name with a culture-aware, case-insensitive comparer. Rows inside a
                // group keep their input order and are renumbered from 1, so position 1 means the
                // first row of that group.
                foreach (var group in standings.GroupBy(x => string.IsNullOrWhiteSpace(x.Class) ? Localization.T("Sans catégorie", language) : x.Class).OrderBy(x => x.Key, StringComparer.Create(culture, true)))
                {
                    column.Item().PaddingTop(3).PaddingBottom(3).Background("#FFF0E9").BorderLeft(3, Unit.Point).BorderColor(Accent).PaddingHorizontal(7).PaddingVertical(4).Text(Localization.T("Catégorie", language) + " : " + group.Key).SemiBold().FontSize(9).FontColor(Dark);
                    var rows = group.Select((standing, index) => (standing, index + 1)).ToList();
                    // Each group's reference is the smallest positive best lap. DefaultIfEmpty(0)
                    // turns a group without any valid best lap into 0, which turns off both
                    // highlighting and gaps for that group.
                    var best = group.Where(x => x.BestLapMilliseconds > 0).Select(x => x.BestLapMilliseconds).DefaultIfEmpty(0).Min();
                    column.Item().PaddingBottom(8).Element(c => ComposeStandingsTable(c, rows, best, sectors, requiredPitStops, includePitStops, language, culture));
                }
            }
            else
            {
                // In overall mode the stored Position is printed as it is, not recomputed from the
                // row order.
                var rows = standings.Select(x => (standing: x, position: x.Position)).ToList();
                var best = standings.Where(x => x.BestLapMilliseconds > 0).Select(x => x.BestLapMilliseconds).DefaultIfEmpty(0).Min();
                column.Item().Element(c => ComposeStandingsTable(c, rows, best, sectors, requiredPitStops, includePitStops, language, culture));
            }
        });
    }

    /// <summary>
    /// Draws one standings table. referenceBest is the fastest positive best lap among the rows
    /// passed in, or 0 when there is none.
    /// </summary>
    private static void ComposeStandingsTable(IContainer container, IReadOnlyList<(Standing standing, int position)> rows, long referenceBest, IReadOnlyList<string> sectors, int requiredPitStops, bool includePitStops, string language, CultureInfo culture)
    {
        // Eight fixed columns (position, kart, category, driver, laps, last lap, best lap and
        // gap), one per sector, and two more for pit stops. These counts must match the
        // definitions and the header and body cells below, or cells shift into the wrong
        // columns.
        var columnCount = 8 + sectors.Count + (includePitStops ? 2 : 0);
        // Font shrinks by 0.28pt for each column past ten and is kept between 5.6 and 8.2. With
        // three sectors and pit stops there are 13 columns, giving 8.2 - 3 × 0.28 = 7.36pt; with
        // no sectors and no pit stops there are 8 columns, giving 8.2.
        var fontSize = Math.Clamp(8.2f - Math.Max(0, columnCount - 10) * 0.28f, 5.6f, 8.2f);
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Widths are declared in the same order as the header and body cells: five
                // identity columns, one per sector, three timing columns, then the two pit
                // columns.
                columns.RelativeColumn(.45f); columns.RelativeColumn(.7f); columns.RelativeColumn(1.05f); columns.RelativeColumn(1.75f); columns.RelativeColumn(.55f);
                foreach (var _ in sectors) columns.RelativeColumn(.85f);
                columns.RelativeColumn(1.05f); columns.RelativeColumn(1.05f); columns.RelativeColumn(.85f);
                if (includePitStops) { columns.RelativeColumn(.65f); columns.RelativeColumn(1.0f); }
            });
            table.Header(header =>
            {
                AddHeaderCell(header, Localization.T("Pos", language), fontSize); AddHeaderCell(header, Localization.T("Kart", language), fontSize); AddHeaderCell(header, Localization.T("Catégorie", language), fontSize); AddHeaderCell(header, Localization.T("Pilote", language), fontSize); AddHeaderCell(header, Localization.T("Tours", language), fontSize);
                foreach (var sector in sectors) AddHeaderCell(header, sector, fontSize);
                AddHeaderCell(header, Localization.T("Dernier tour", language), fontSize); AddHeaderCell(header, Localization.T("Meilleur tour", language), fontSize); AddHeaderCell(header, Localization.T("Écart", language), fontSize);
                if (includePitStops) { AddHeaderCell(header, Localization.T("Arrêts", language), fontSize); AddHeaderCell(header, Localization.T("Temps stands", language), fontSize); }
            });
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var (standing, position) = rows[rowIndex];
                AddBodyCell(table, position.ToString(culture), rowIndex, fontSize, true, leftToRight: true);
                AddBodyCell(table, standing.Kart, rowIndex, fontSize, true, leftToRight: true);
                AddBodyCell(table, standing.Class, rowIndex, fontSize);
                AddBodyCell(table, standing.Driver, rowIndex, fontSize);
                AddBodyCell(table, standing.Laps.ToString(culture), rowIndex, fontSize, true, leftToRight: true);
                foreach (var sector in sectors)
                {
                    // A sector the driver has no time for shows "-".
                    var value = standing.SectorMilliseconds != null && standing.SectorMilliseconds.TryGetValue(sector, out var duration) ? Format(duration) : "-";
                    AddBodyCell(table, value, rowIndex, fontSize, true, leftToRight: true);
                }
                AddBodyCell(table, Format(standing.LastLapMilliseconds), rowIndex, fontSize, true, leftToRight: true);
                // Every row whose best lap equals the reference is highlighted, so tied fastest
                // laps are all marked.
                AddBodyCell(table, Format(standing.BestLapMilliseconds), rowIndex, fontSize, true, referenceBest > 0 && standing.BestLapMilliseconds == referenceBest, true);
                // The gap compares best laps, not race distance. For example, best 61234 against
                // reference 60500 gives 734 ms and prints "+0.734". A gap of 65432 ms prints
                // "+1:05.432". Position 1, a missing reference or a missing best lap shows "-".
                AddBodyCell(table, position == 1 || referenceBest <= 0 || standing.BestLapMilliseconds <= 0 ? "-" : "+" + FormatGap(standing.BestLapMilliseconds - referenceBest), rowIndex, fontSize, true, leftToRight: true);
                if (includePitStops)
                {
                    // When stops are required, the count shows as done/required, such as "2/3".
                    // Otherwise only the count is shown.
                    AddBodyCell(table, requiredPitStops > 0 ? $"{standing.PitStops}/{requiredPitStops}" : standing.PitStops.ToString(culture), rowIndex, fontSize, true, leftToRight: true);
                    AddBodyCell(table, Format(standing.PitTimeMilliseconds), rowIndex, fontSize, true, leftToRight: true);
                }
            }
        });
    }

    /// <summary>
    /// Lists laps in order of At. Each kart's fastest positive lap is highlighted, and kart names
    /// are matched without regard to case.
    /// </summary>
    private static void ComposeLaps(IContainer container, IReadOnlyList<LapRecord> laps, IReadOnlyList<string> sectors, string language, CultureInfo culture)
    {
        if (laps.Count == 0) { container.AlignCenter().PaddingTop(35).Text(Localization.T("Aucune donnée sélectionnée.", language)).FontSize(13).FontColor("#657080"); return; }
        var ordered = laps.OrderBy(x => x.At).ToList();
        var bestByKart = laps.Where(x => x.LapMilliseconds > 0).GroupBy(x => x.Kart, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.Min(y => y.LapMilliseconds), StringComparer.OrdinalIgnoreCase);
        var columnCount = 4 + sectors.Count;
        // Font shrinks by 0.35pt for each column past seven and is kept between 6 and 8.5. Five
        // sectors give 9 columns, so 8.5 - 2 × 0.35 = 7.8pt.
        var fontSize = Math.Clamp(8.5f - Math.Max(0, columnCount - 7) * 0.35f, 6f, 8.5f);
        container.Table(table =>
        {
            // The column order here matches the header and body cells: lap, kart, driver, one per
            // sector, then lap time.
            table.ColumnsDefinition(columns => { columns.RelativeColumn(.55f); columns.RelativeColumn(.8f); columns.RelativeColumn(2.2f); foreach (var _ in sectors) columns.RelativeColumn(1f); columns.RelativeColumn(1.1f); });
            table.Header(header => { AddHeaderCell(header, Localization.T("Tour", language), fontSize); AddHeaderCell(header, Localization.T("Kart", language), fontSize); AddHeaderCell(header, Localization.T("Pilote", language), fontSize); foreach (var sector in sectors) AddHeaderCell(header, sector, fontSize); AddHeaderCell(header, Localization.T("Temps", language), fontSize); });
            for (var rowIndex = 0; rowIndex < ordered.Count; rowIndex++)
            {
                var lap = ordered[rowIndex]; AddBodyCell(table, lap.LapNumber.ToString(culture), rowIndex, fontSize, true, leftToRight: true); AddBodyCell(table, lap.Kart, rowIndex, fontSize, true, leftToRight: true); AddBodyCell(table, lap.Driver, rowIndex, fontSize);
                foreach (var sector in sectors)
                {
                    var value = lap.SectorMilliseconds != null && lap.SectorMilliseconds.TryGetValue(sector, out var duration) ? Format(duration) : "-";
                    AddBodyCell(table, value, rowIndex, fontSize, true, leftToRight: true);
                }
                // Laps of zero or less never count toward a kart's best, so they are never
                // highlighted. Laps tied with the kart's best are all highlighted.
                var highlighted = bestByKart.TryGetValue(lap.Kart, out var best) && best == lap.LapMilliseconds;
                AddBodyCell(table, Format(lap.LapMilliseconds), rowIndex, fontSize, true, highlighted, true);
            }
        });
    }

    private static void AddHeaderCell(TableCellDescriptor header, string value, float fontSize) => header.Cell().Background(DarkAlt).BorderBottom(1, Unit.Point).BorderColor(Accent).PaddingVertical(5).PaddingHorizontal(3).AlignMiddle().Text(value).SemiBold().FontSize(fontSize).FontColor(Colors.White);

    /// <summary>
    /// The highlight colour takes priority over the stripe. Otherwise even rows are white and odd
    /// rows are striped. leftToRight keeps numbers and times from being reordered on right-to-left
    /// pages. A blank value is shown as "-".
    /// </summary>
    private static void AddBodyCell(TableDescriptor table, string value, int rowIndex, float fontSize, bool centered = false, bool highlighted = false, bool leftToRight = false)
    {
        IContainer cell = table.Cell().Background(highlighted ? Best : rowIndex % 2 == 0 ? Colors.White : Stripe)
            .BorderBottom(.5f, Unit.Point).BorderColor(Border).PaddingHorizontal(3).PaddingVertical(4).AlignMiddle();
        if (leftToRight) cell = cell.ContentFromLeftToRight();
        if (centered) cell = cell.AlignCenter();
        var text = cell.Text(string.IsNullOrWhiteSpace(value) ? "-" : value).FontSize(fontSize);
        if (highlighted) text.SemiBold();
    }

    /// <summary>
    /// Shows times as minutes:seconds.milliseconds with no hour part. 83456 gives "1:23.456" and
    /// 3723000 gives "62:03.000". Zero or negative values show "-".
    /// </summary>
    private static string Format(long milliseconds) => milliseconds <= 0 ? "-" : $"{milliseconds / 60000}:{milliseconds / 1000 % 60:00}.{milliseconds % 1000:000}";
    /// <summary>
    /// A gap under one second shows only its milliseconds, so 734 gives "0.734" and a negative gap
    /// gives "0.000". Longer gaps use Format, so 1500 gives "0:01.500".
    /// </summary>
    private static string FormatGap(long milliseconds) => milliseconds >= 1000 ? Format(milliseconds) : $"0.{Math.Max(0, milliseconds):000}";
}
