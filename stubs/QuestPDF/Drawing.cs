// Stand-in for QuestPDF (see Layout.cs): font registration, handed on to PDFsharp's font resolver, and each font's character map.
using System.Text;
using PdfSharp.Fonts;

namespace QuestPDF.Drawing;

public static class FontManager
{
    private static readonly Dictionary<string, Dictionary<bool, byte[]>> Faces = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, HashSet<int>> Characters = new(StringComparer.OrdinalIgnoreCase);

    static FontManager() => GlobalFontSettings.FontResolver = new Resolver();

    /// <summary>Registers a TrueType or OpenType font under the family its name table gives.</summary>
    public static void RegisterFontFromStream(Stream stream)
    {
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var font = copy.ToArray();
        var (family, bold) = ReadNames(font);
        lock (Faces)
        {
            if (!Faces.TryGetValue(family, out var faces)) Faces[family] = faces = [];
            faces[bold] = font;
            if (!Characters.ContainsKey(family)) Characters[family] = ReadCharacters(font);
        }
    }

    /// <summary>The first registered family of the list; throws when none is registered.</summary>
    internal static string Family(IEnumerable<string> families)
    {
        lock (Faces)
            return families.FirstOrDefault(Faces.ContainsKey)
                ?? throw new InvalidOperationException("None of the font families is registered: " + string.Join(", ", families));
    }

    /// <summary>The first family of the list whose font has the character; else the first registered family.</summary>
    internal static string Family(IEnumerable<string> families, int character)
    {
        lock (Faces)
            return families.FirstOrDefault(x => Characters.TryGetValue(x, out var map) && map.Contains(character)) ?? Family(families);
    }

    /// <summary>Family (name ID 1) and whether the subfamily (name ID 2) is bold, from the Windows entries of the name table.</summary>
    private static (string Family, bool Bold) ReadNames(byte[] font)
    {
        int U16(int at) => font[at] << 8 | font[at + 1];
        int U32(int at) => U16(at) << 16 | U16(at + 2);
        for (var table = 0; table < U16(4); table++)
        {
            var record = 12 + 16 * table;
            if (Encoding.ASCII.GetString(font, record, 4) != "name") continue;
            var names = U32(record + 8);
            var strings = names + U16(names + 4);
            string? family = null, subfamily = null;
            for (var entry = names + 6; entry < names + 6 + 12 * U16(names + 2); entry += 12)
            {
                if (U16(entry) != 3) continue;
                var text = Encoding.BigEndianUnicode.GetString(font, strings + U16(entry + 10), U16(entry + 8));
                if (U16(entry + 6) == 1) family ??= text;
                else if (U16(entry + 6) == 2) subfamily ??= text;
            }
            if (family != null) return (family, subfamily?.Contains("Bold", StringComparison.OrdinalIgnoreCase) == true);
        }
        throw new InvalidDataException("The font has no family name.");
    }

    /// <summary>The characters the Windows subtable of the cmap table maps to a glyph (format 12, else format 4).</summary>
    private static HashSet<int> ReadCharacters(byte[] font)
    {
        int U16(int at) => font[at] << 8 | font[at + 1];
        int U32(int at) => U16(at) << 16 | U16(at + 2);
        var cmap = Enumerable.Range(0, U16(4)).Select(x => 12 + 16 * x).Where(x => Encoding.ASCII.GetString(font, x, 4) == "cmap").Select(x => U32(x + 8)).First();
        var subtables = Enumerable.Range(0, U16(cmap + 2)).Select(x => cmap + 4 + 8 * x).Where(x => U16(x) == 3).Select(x => cmap + U32(x + 4)).ToList();
        var characters = new HashSet<int>();
        if (subtables.FirstOrDefault(x => U16(x) == 12) is var groups and > 0)
        {
            for (var group = groups + 16; group < groups + 16 + 12 * U32(groups + 12); group += 12)
                for (var character = U32(group); character <= U32(group + 4); character++) characters.Add(character);
        }
        else if (subtables.FirstOrDefault(x => U16(x) == 4) is var segments and > 0)
        {
            var count = U16(segments + 6) / 2;
            for (var segment = 0; segment < count; segment++)
            {
                int end = U16(segments + 14 + 2 * segment), start = U16(segments + 16 + 2 * count + 2 * segment);
                int delta = U16(segments + 16 + 4 * count + 2 * segment), rangeAt = segments + 16 + 6 * count + 2 * segment;
                for (var character = start; character <= end && character < 0xFFFF; character++)
                {
                    var glyph = U16(rangeAt) == 0 ? character : U16(rangeAt + U16(rangeAt) + 2 * (character - start));
                    if (glyph != 0 && ((glyph + delta) & 0xFFFF) != 0) characters.Add(character);
                }
            }
        }
        return characters;
    }

    private sealed class Resolver : IFontResolver
    {
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            lock (Faces)
            {
                if (!Faces.TryGetValue(familyName, out var faces)) return null;
                // A missing bold face is drawn from the regular one with simulated bold.
                return faces.ContainsKey(bold) ? new FontResolverInfo($"{familyName}|{bold}") : new FontResolverInfo($"{familyName}|{!bold}", bold, false);
            }
        }

        public byte[]? GetFont(string faceName)
        {
            var parts = faceName.Split('|');
            lock (Faces) return Faces.TryGetValue(parts[0], out var faces) && faces.TryGetValue(bool.Parse(parts[1]), out var font) ? font : null;
        }
    }
}
