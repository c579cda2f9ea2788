/*
 * Plain data classes for exhibits: text, a table of string rows, or a diagram with nodes, optional
 * links and labelled zones.
 */
namespace SyteNor.Core;

/// <summary>A choice or ordering item.</summary>
public sealed class Choice
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// List and combo controls show the choice's Text through this.
    /// </summary>
    public override string ToString() => this.Text;
}

public sealed class Exhibit
{
    public string Title { get; set; } = "";
    public string? Text { get; set; }
    public Table? Table { get; set; }
    public Diagram? Diagram { get; set; }
}

public sealed class Table
{
    public List<string> Columns { get; set; } = new();
    public List<List<string>> Rows { get; set; } = new();
}

public sealed class Diagram
{
    /// <summary>
    /// This default size applies when the JSON omits the width or height.
    /// </summary>
    public int Width { get; set; } = 760;
    public int Height { get; set; } = 420;
    public List<DiagramNode> Nodes { get; set; } = new();
    /// <summary>
    /// Links and Zones are nullable, so JSON that has none leaves them null, not empty.
    /// </summary>
    public List<List<string>>? Links { get; set; }
    public List<Zone>? Zones { get; set; }
}

public sealed class Zone
{
    public string Label { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
}
