// Stand-in for QuestPDF (see Layout.cs): page sizes and colours ResultPdfExporter uses.
namespace QuestPDF.Helpers;

/// <summary>Width and height in points.</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.4f, 842f);
}

public static class PageSizeExtensions
{
    public static PageSize Landscape(this PageSize size) => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
}

public static class Colors
{
    public const string White = "#FFFFFF";
}
