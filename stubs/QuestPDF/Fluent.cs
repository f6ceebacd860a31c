// Stand-in for QuestPDF (see Layout.cs): the document, its descriptors and the container calls
// ResultPdfExporter makes.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pageSets = [];
    private DocumentMetadata _metadata = new();

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pageSets.Add(page);
    }

    public Document WithMetadata(DocumentMetadata metadata)
    {
        _metadata = metadata;
        return this;
    }

    /// <summary>
    /// Lays every page set out (its content continuing on as many pages as it needs, between the
    /// header and the footer), then draws the pages, whose count the page counter shows.
    /// </summary>
    public void GeneratePdf(string path)
    {
        var measure = XGraphics.CreateMeasureContext(new XSize(10_000, 10_000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var pages = new List<(PageDescriptor Set, List<(Band Band, double Y)> Bands)>();
        foreach (var set in _pageSets)
        {
            var context = new Context(measure, set.Style);
            var (width, header, footer) = (set.Width, set.HeaderSlot.Measure(context, set.Width), set.FooterSlot.Measure(context, set.Width));
            var available = set.PageSize.Height - 2 * set.MarginY - header - footer;
            var page = new List<(Band, double)>();
            double y = 0;
            foreach (var band in set.ContentSlot.Bands(context, width))
            {
                // A band taller than the space left on an empty page still goes on that page;
                // QuestPDF throws a layout exception instead when content can never fit.
                if (y + band.Height > available && page.Count > 0)
                {
                    pages.Add((set, page));
                    page = [];
                    y = 0;
                    // A table's header starts each page its rows continue on.
                    if (band.Header != null) { page.Add((band.Header, 0)); y = band.Header.Height; }
                }
                page.Add((band, y));
                y += band.Height;
            }
            pages.Add((set, page));
        }

        using var pdf = new PdfDocument();
        pdf.Info.Title = _metadata.Title ?? "";
        pdf.Info.Author = _metadata.Author ?? "";
        pdf.Info.Subject = _metadata.Subject ?? "";
        for (var index = 0; index < pages.Count; index++)
        {
            var (set, bands) = pages[index];
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(set.PageSize.Width);
            page.Height = XUnit.FromPoint(set.PageSize.Height);
            using var graphics = XGraphics.FromPdfPage(page);
            var context = new Context(graphics, set.Style, index + 1, pages.Count);
            var header = set.HeaderSlot.Measure(context, set.Width);
            var footer = set.FooterSlot.Measure(context, set.Width);
            set.HeaderSlot.Draw(context, new XRect(set.MarginX, set.MarginY, set.Width, header));
            foreach (var (band, y) in bands) band.Draw(context, set.MarginX, set.MarginY + header + y);
            set.FooterSlot.Draw(context, new XRect(set.MarginX, set.PageSize.Height - set.MarginY - footer, set.Width, footer));
        }
        pdf.Save(path);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginX { get; private set; }
    internal float MarginY { get; private set; }
    internal TextStyle Style { get; private set; } = TextStyle.Default;
    internal Slot HeaderSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();
    internal double Width => PageSize.Width - 2 * MarginX;

    public void Size(PageSize size) => PageSize = size;
    public void MarginHorizontal(float value) => MarginX = value;
    public void MarginVertical(float value) => MarginY = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
    /// <summary>This stand-in draws every page left to right.</summary>
    public void ContentFromLeftToRight() { }
    /// <summary>This stand-in draws every page left to right.</summary>
    public void ContentFromRightToLeft() { }
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal List<Slot> Items { get; } = [];

    public IContainer Item()
    {
        var item = new Slot();
        Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal List<(Slot Slot, float? Constant, float Relative)> Items { get; } = [];

    public IContainer RelativeItem(float size = 1) => Add(null, size);
    public IContainer ConstantItem(float size) => Add(size, 0);

    private Slot Add(float? constant, float relative)
    {
        var item = new Slot();
        Items.Add((item, constant, relative));
        return item;
    }
}

public sealed class TableDescriptor
{
    internal List<float> Columns { get; } = [];
    internal List<Slot> HeaderCells { get; } = [];
    internal List<Slot> Cells { get; } = [];

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Columns));
    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(HeaderCells));
    /// <summary>Cells fill the columns from left to right, a new row after the last column.</summary>
    public IContainer Cell() => new TableCellDescriptor(Cells).Cell();
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<float> _columns;
    internal TableColumnsDefinitionDescriptor(List<float> columns) => _columns = columns;
    public void RelativeColumn(float size = 1) => _columns.Add(size);
}

public sealed class TableCellDescriptor
{
    private readonly List<Slot> _cells;
    internal TableCellDescriptor(List<Slot> cells) => _cells = cells;

    public IContainer Cell()
    {
        var cell = new Slot();
        _cells.Add(cell);
        return cell;
    }
}

public sealed class TextDescriptor
{
    private readonly TextElement _text;
    internal TextDescriptor(TextElement text) => _text = text;

    public TextSpanDescriptor Span(string text) => _text.Add(new TextSpanDescriptor(text));
    public TextSpanDescriptor CurrentPageNumber() => _text.Add(new TextSpanDescriptor(context => context.PageNumber.ToString()));
    public TextSpanDescriptor TotalPages() => _text.Add(new TextSpanDescriptor(context => context.TotalPages.ToString()));
}

public sealed class TextSpanDescriptor
{
    private float? _size;
    private string? _color;
    private bool _bold;

    internal TextSpanDescriptor(string text) : this(_ => text) { }
    internal TextSpanDescriptor(Func<Context, string> text) => Text = text;

    internal Func<Context, string> Text { get; }
    internal TextStyle Style(TextStyle basis) => basis with { Size = _size ?? basis.Size, Color = _color ?? basis.Color, Bold = _bold || basis.Bold };

    public TextSpanDescriptor FontSize(float size) { _size = size; return this; }
    public TextSpanDescriptor FontColor(string color) { _color = color; return this; }
    public TextSpanDescriptor Bold() { _bold = true; return this; }
    /// <summary>Drawn with the bold face.</summary>
    public TextSpanDescriptor SemiBold() => Bold();
}

public static class ElementExtensions
{
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer PaddingTop(this IContainer container, float value) => container.Wrap(inner => new Padding(inner, 0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer container, float value) => container.Wrap(inner => new Padding(inner, 0, 0, 0, value));
    public static IContainer PaddingHorizontal(this IContainer container, float value) => container.Wrap(inner => new Padding(inner, value, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => container.Wrap(inner => new Padding(inner, 0, value, 0, value));
    public static IContainer Background(this IContainer container, string color) => container.Wrap(inner => new Background(inner, color));
    /// <summary>
    /// The unit argument is ignored and the value taken as points, whereas QuestPDF converts the
    /// value from the unit it is given.
    /// </summary>
    public static IContainer BorderTop(this IContainer container, float value, Unit unit = Unit.Point) => container.Wrap(inner => new Border(inner) { Top = value });
    public static IContainer BorderBottom(this IContainer container, float value, Unit unit = Unit.Point) => container.Wrap(inner => new Border(inner) { Bottom = value });
    public static IContainer BorderLeft(this IContainer container, float value, Unit unit = Unit.Point) => container.Wrap(inner => new Border(inner) { Left = value });

    /// <summary>Colours the border just set on this container.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Slot)container).Owner is Border border) border.Color = color;
        return container;
    }

    public static IContainer AlignMiddle(this IContainer container) => container.Wrap(inner => new Align(inner, null, true));
    public static IContainer AlignCenter(this IContainer container) => container.Wrap(inner => new Align(inner, 0.5, false));
    public static IContainer AlignRight(this IContainer container) => container.Wrap(inner => new Align(inner, 1, false));
    /// <summary>This stand-in draws everything left to right.</summary>
    public static IContainer ContentFromLeftToRight(this IContainer container) => container;

    public static TextSpanDescriptor Text(this IContainer container, string text) => container.Put(new TextElement()).Add(new TextSpanDescriptor(text));
    public static void Text(this IContainer container, Action<TextDescriptor> handler) => handler(new TextDescriptor(container.Put(new TextElement())));

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        container.Put(new ColumnElement(column.Items));
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        container.Put(new RowElement(row.Items));
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        container.Put(new TableElement(table.Columns, table.HeaderCells, table.Cells));
    }

    private static T Put<T>(this IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        return element;
    }

    private static IContainer Wrap(this IContainer container, Func<Slot, Element> decoration)
    {
        var inner = new Slot();
        inner.Owner = container.Put(decoration(inner));
        return inner;
    }
}
