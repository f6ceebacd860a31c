// Stand-in for QuestPDF (see Layout.cs): the infrastructure types ResultPdfExporter names.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>
/// Only Community exists here; QuestPDF also defines Professional and Enterprise.
/// </summary>
public enum LicenseType
{
    Community
}

/// <summary>
/// QuestPDF also offers other units, such as centimetres and inches.
/// </summary>
public enum Unit
{
    Point
}

/// <summary>A place in the layout that takes one element.</summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

public sealed class DocumentMetadata
{
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
}

public sealed record TextStyle
{
    internal static TextStyle Default { get; } = new();
    internal IReadOnlyList<string> Families { get; init; } = [];
    internal float Size { get; init; } = 12;
    internal string Color { get; init; } = "#000000";
    internal bool Bold { get; init; }

    public TextStyle FontFamily(params string[] families) => this with { Families = families };
    public TextStyle FontSize(float size) => this with { Size = size };
    public TextStyle FontColor(string color) => this with { Color = color };
}
