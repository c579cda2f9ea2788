/*
 * Declares DiagramNode, a plain settable holder for an id, a label, four integers, and an optional
 * shape and select flag, with no behaviour of its own.
 */
using System.Text.Json.Serialization;

namespace SyteNor.Core;

/// <summary>
/// A labelled node in a diagram.
/// </summary>
public sealed class DiagramNode
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public string? Shape { get; set; }
    public bool? Select { get; set; }
}
