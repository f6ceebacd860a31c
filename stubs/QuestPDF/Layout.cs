// Stand-in for the QuestPDF library, which is not served here. It holds only the types and
// members ResultPdfExporter calls, in the namespaces it imports, written from those calls, and
// draws through PDFsharp 6.2.4 (MIT). The layout is plain: pages of the given size and margins
// with header, content and footer; columns stack; rows and table columns share the width by their
// relative sizes; table header then rows, the header starting again on each page the rows continue
// on; text with its size, colour and weight, wrapped at spaces; backgrounds and borders; the page
// counter. Each character is drawn with the first family of the style's list whose font has it
// (else the first registered family), and everything left to right, without shaping.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Where drawing goes (a page, or a measuring context), the page's text style and the page counter.</summary>
internal sealed class Context(XGraphics graphics, TextStyle style, int pageNumber = 0, int totalPages = 0)
{
    private readonly Dictionary<(TextStyle, string), XFont> _fonts = [];
    public XGraphics Graphics { get; } = graphics;
    public TextStyle Style { get; } = style;
    public int PageNumber { get; } = pageNumber;
    public int TotalPages { get; } = totalPages;

    public XFont Font(TextStyle style, string family)
    {
        if (!_fonts.TryGetValue((style, family), out var font))
            _fonts[(style, family)] = font = new XFont(family, style.Size, style.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile));
        return font;
    }

    public static XColor Color(string hex) => XColor.FromArgb(Convert.ToInt32(hex.TrimStart('#'), 16) | unchecked((int)0xFF000000));
}

/// <summary>A horizontal strip of content; pages break only between bands.</summary>
internal sealed record Band(double Height, Action<Context, double, double> Draw, Band? Header = null)
{
    /// <summary>The same band (and its repeated header) drawn through another step.</summary>
    public Band Wrap(Action<Context, double, double, Band> draw) => new(Height, (context, x, y) => draw(context, x, y, this), Header?.Wrap(draw));
}

internal abstract class Element
{
    public abstract double Measure(Context context, double width);
    public abstract void Draw(Context context, XRect box);
    /// <summary>The width the content needs, for alignment.</summary>
    public virtual double NaturalWidth(Context context, double width) => width;

    public virtual IEnumerable<Band> Bands(Context context, double width)
    {
        var height = Measure(context, width);
        return [new Band(height, (drawing, x, y) => Draw(drawing, new XRect(x, y, width, height)))];
    }
}

/// <summary>A container: empty, or holding one element.</summary>
internal sealed class Slot : Element, IContainer
{
    public Element? Child { get; set; }
    /// <summary>The decoration this slot sits in.</summary>
    public Element? Owner { get; set; }

    public override double Measure(Context context, double width) => Child?.Measure(context, width) ?? 0;
    public override void Draw(Context context, XRect box) => Child?.Draw(context, box);
    public override double NaturalWidth(Context context, double width) => Child?.NaturalWidth(context, width) ?? 0;
    public override IEnumerable<Band> Bands(Context context, double width) => Child?.Bands(context, width) ?? [];
}

internal sealed class Padding(Slot inner, float left, float top, float right, float bottom) : Element
{
    public override double Measure(Context context, double width) => top + bottom + inner.Measure(context, width - left - right);
    public override void Draw(Context context, XRect box) => inner.Draw(context, new XRect(box.X + left, box.Y + top, box.Width - left - right, box.Height - top - bottom));
    public override double NaturalWidth(Context context, double width) => left + right + inner.NaturalWidth(context, width - left - right);

    public override IEnumerable<Band> Bands(Context context, double width)
    {
        if (top > 0) yield return new Band(top, (_, _, _) => { });
        foreach (var band in inner.Bands(context, width - left - right))
            yield return band.Wrap((drawing, x, y, self) => self.Draw(drawing, x + left, y));
        if (bottom > 0) yield return new Band(bottom, (_, _, _) => { });
    }
}

internal sealed class Background(Slot inner, string color) : Element
{
    public override double Measure(Context context, double width) => inner.Measure(context, width);
    public override double NaturalWidth(Context context, double width) => inner.NaturalWidth(context, width);

    public override void Draw(Context context, XRect box)
    {
        context.Graphics.DrawRectangle(new XSolidBrush(Context.Color(color)), box);
        inner.Draw(context, box);
    }

    public override IEnumerable<Band> Bands(Context context, double width) =>
        inner.Bands(context, width).Select(band => band.Wrap((drawing, x, y, self) =>
        {
            drawing.Graphics.DrawRectangle(new XSolidBrush(Context.Color(color)), x, y, width, self.Height);
            self.Draw(drawing, x, y);
        }));
}

/// <summary>Lines on the edges of the content, which keeps its size.</summary>
internal sealed class Border(Slot inner) : Element
{
    public float Top { get; init; }
    public float Bottom { get; init; }
    public float Left { get; init; }
    public string Color { get; set; } = "#000000";

    public override double Measure(Context context, double width) => inner.Measure(context, width);
    public override double NaturalWidth(Context context, double width) => inner.NaturalWidth(context, width);

    public override void Draw(Context context, XRect box)
    {
        inner.Draw(context, box);
        Lines(context, box, true, true);
    }

    public override IEnumerable<Band> Bands(Context context, double width)
    {
        var bands = inner.Bands(context, width).ToList();
        return bands.Select((band, index) => band.Wrap((drawing, x, y, self) =>
        {
            self.Draw(drawing, x, y);
            Lines(drawing, new XRect(x, y, width, self.Height), index == 0, index == bands.Count - 1);
        }));
    }

    private void Lines(Context context, XRect box, bool first, bool last)
    {
        if (Top > 0 && first) context.Graphics.DrawLine(new XPen(Context.Color(Color), Top), box.Left, box.Top, box.Right, box.Top);
        if (Bottom > 0 && last) context.Graphics.DrawLine(new XPen(Context.Color(Color), Bottom), box.Left, box.Bottom, box.Right, box.Bottom);
        if (Left > 0) context.Graphics.DrawLine(new XPen(Context.Color(Color), Left), box.Left, box.Top, box.Left, box.Bottom);
    }
}

/// <summary>Places the content at a horizontal fraction of the free width, and in the middle of the box's height.</summary>
internal sealed class Align(Slot inner, double? horizontal, bool middle) : Element
{
    public override double Measure(Context context, double width) => inner.Measure(context, width);
    public override double NaturalWidth(Context context, double width) => inner.NaturalWidth(context, width);

    public override void Draw(Context context, XRect box)
    {
        var width = horizontal is null ? box.Width : Math.Min(box.Width, inner.NaturalWidth(context, box.Width));
        var height = inner.Measure(context, width);
        var x = box.X + (box.Width - width) * (horizontal ?? 0);
        var y = middle ? box.Y + Math.Max(0, box.Height - height) / 2 : box.Y;
        inner.Draw(context, new XRect(x, y, width, height));
    }
}

internal sealed class ColumnElement(IReadOnlyList<Slot> items) : Element
{
    public override double Measure(Context context, double width) => items.Sum(x => x.Measure(context, width));
    public override IEnumerable<Band> Bands(Context context, double width) => items.SelectMany(x => x.Bands(context, width));

    public override void Draw(Context context, XRect box)
    {
        var y = box.Y;
        foreach (var item in items)
        {
            var height = item.Measure(context, box.Width);
            item.Draw(context, new XRect(box.X, y, box.Width, height));
            y += height;
        }
    }
}

internal sealed class RowElement(IReadOnlyList<(Slot Slot, float? Constant, float Relative)> items) : Element
{
    public override double Measure(Context context, double width) => Widths(width).Select((x, i) => items[i].Slot.Measure(context, x)).DefaultIfEmpty(0).Max();

    public override void Draw(Context context, XRect box)
    {
        var x = box.X;
        foreach (var (item, width) in items.Select(x => x.Slot).Zip(Widths(box.Width)))
        {
            item.Draw(context, new XRect(x, box.Y, width, box.Height));
            x += width;
        }
    }

    /// <summary>Constant items take their size; relative items share the rest by their sizes.</summary>
    private IEnumerable<double> Widths(double width)
    {
        var free = Math.Max(0, width - items.Sum(x => x.Constant ?? 0));
        var shares = items.Sum(x => x.Constant is null ? x.Relative : 0);
        return items.Select(x => x.Constant ?? (shares > 0 ? free * x.Relative / shares : 0));
    }
}

internal sealed class TableElement(IReadOnlyList<float> columns, IReadOnlyList<Slot> header, IReadOnlyList<Slot> cells) : Element
{
    public override double Measure(Context context, double width) => Bands(context, width).Sum(x => x.Height);
    public override void Draw(Context context, XRect box)
    {
        var y = box.Y;
        foreach (var band in Bands(context, box.Width))
        {
            band.Draw(context, box.X, y);
            y += band.Height;
        }
    }

    /// <summary>The header row, then one band per row carrying the header to repeat after a page break.</summary>
    public override IEnumerable<Band> Bands(Context context, double width)
    {
        var widths = columns.Select(x => width * x / columns.Sum()).ToList();
        var headerBand = header.Count == 0 ? null : RowBand(context, header, widths, null);
        if (headerBand != null) yield return headerBand;
        foreach (var row in cells.Chunk(Math.Max(1, columns.Count)))
            yield return RowBand(context, row, widths, headerBand);
    }

    private static Band RowBand(Context context, IReadOnlyList<Slot> row, List<double> widths, Band? header)
    {
        var height = row.Select((cell, i) => cell.Measure(context, widths[i])).DefaultIfEmpty(0).Max();
        return new Band(height, (drawing, x, y) =>
        {
            for (var i = 0; i < row.Count; i++)
            {
                row[i].Draw(drawing, new XRect(x, y, widths[i], height));
                x += widths[i];
            }
        }, header);
    }
}

/// <summary>Spans laid out word by word, wrapping at spaces when a line is full.</summary>
internal sealed class TextElement : Element
{
    private readonly List<TextSpanDescriptor> _spans = [];

    public TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        _spans.Add(span);
        return span;
    }

    public override double Measure(Context context, double width) => Lines(context, width).Sum(x => x.Height);
    public override double NaturalWidth(Context context, double width) => Lines(context, width).Select(x => x.Width).DefaultIfEmpty(0).Max();

    public override void Draw(Context context, XRect box)
    {
        var y = box.Y;
        foreach (var line in Lines(context, box.Width))
        {
            var x = box.X;
            foreach (var (text, font, color, width) in line.Words)
            {
                context.Graphics.DrawString(text, font, new XSolidBrush(Context.Color(color)), x, y, XStringFormats.TopLeft);
                x += width;
            }
            y += line.Height;
        }
    }

    private List<(List<(string Text, XFont Font, string Color, double Width)> Words, double Width, double Height)> Lines(Context context, double width)
    {
        var lines = new List<(List<(string, XFont, string, double)> Words, double Width, double Height)>();
        var words = new List<(string, XFont, string, double)>();
        double lineWidth = 0, lineHeight = 0;
        foreach (var span in _spans)
        {
            var style = span.Style(context.Style);
            foreach (var word in System.Text.RegularExpressions.Regex.Split(span.Text(context), "(?<= )").Where(x => x.Length > 0))
            {
                var runs = Runs(context, style, word);
                var wordWidth = runs.Sum(x => x.Width);
                if (words.Count > 0 && lineWidth + wordWidth > width)
                {
                    lines.Add((words, lineWidth, lineHeight));
                    (words, lineWidth, lineHeight) = ([], 0, 0);
                }
                words.AddRange(runs.Select(x => (x.Text, x.Font, style.Color, x.Width)));
                lineWidth += wordWidth;
                lineHeight = Math.Max(lineHeight, runs.Max(x => x.Font.GetHeight()));
            }
        }
        if (words.Count > 0) lines.Add((words, lineWidth, lineHeight));
        return lines;
    }

    /// <summary>The word cut where the family drawing its characters changes, each piece measured with its own font.</summary>
    private static List<(string Text, XFont Font, double Width)> Runs(Context context, TextStyle style, string word)
    {
        var runs = new List<(string Text, XFont Font)>();
        foreach (var character in word.EnumerateRunes())
        {
            var font = context.Font(style, FontManager.Family(style.Families, character.Value));
            if (runs.Count > 0 && runs[^1].Font == font) runs[^1] = (runs[^1].Text + character, font);
            else runs.Add((character.ToString(), font));
        }
        return runs.Select(x => (x.Text, x.Font, context.Graphics.MeasureString(x.Text, x.Font).Width)).ToList();
    }
}
