/*
 * Draws a diagram of SyteNor.Core: zones as labelled dashed areas, links as lines between node
 * centres (an optional third entry is the link's label) and nodes as boxes or ellipses. FitWidth
 * scales it down to the width it is given. With groupSelect, the nodes not marked Select = false
 * answer clicks through NodeClicked, unless the answer is read-only; ShowPicked and ShowKey mark
 * the chosen nodes and the correct ones.
 */
using System.Drawing.Drawing2D;
using SelroNix.Ui;
using SyteNor.Core;

namespace SyteNor.UI.Exam;

internal sealed class DiagramView : Control
{
    private readonly Diagram _diagram;
    private readonly bool _groupSelect;
    private HashSet<string> _picked = new();
    private HashSet<string>? _key;
    private float _scale = 1f;

    public DiagramView(Diagram diagram, bool groupSelect = false)
    {
        _diagram = diagram;
        _groupSelect = groupSelect;
        DoubleBuffered = true;
        BackColor = ExamColors.Page;
        Margin = new Padding(0, 8, 0, 8);
        Size = new Size(diagram.Width, diagram.Height);
        AccessibleName = string.Join(", ", diagram.Nodes.Select(n => n.Label));
    }

    /// <summary>Raised with the node's id when a selectable node is clicked.</summary>
    public event Action<string>? NodeClicked;

    public bool ReadOnlyAnswer { get; set; }

    public void FitWidth(int width)
    {
        _scale = Math.Min(1f, width / (float)Math.Max(1, _diagram.Width));
        Size = new Size((int)(_diagram.Width * _scale), (int)(_diagram.Height * _scale));
        Invalidate();
    }

    public void ShowPicked(IEnumerable<string> picked)
    {
        _picked = new HashSet<string>(picked);
        Invalidate();
    }

    public void ShowKey(IEnumerable<string> key)
    {
        _key = new HashSet<string>(key);
        Invalidate();
    }

    private bool Selectable(DiagramNode node) => _groupSelect && node.Select != false;

    private DiagramNode? NodeAt(Point p) => _diagram.Nodes.LastOrDefault(n =>
        new RectangleF(n.X * _scale, n.Y * _scale, n.W * _scale, n.H * _scale).Contains(p));

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = !ReadOnlyAnswer && NodeAt(e.Location) is { } n && Selectable(n) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (!ReadOnlyAnswer && e.Button == MouseButtons.Left && NodeAt(e.Location) is { } node && Selectable(node))
            NodeClicked?.Invoke(node.Id);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        g.ScaleTransform(_scale, _scale);
        using var font = ExamColors.Body(10f);
        using var small = ExamColors.Body(9f);
        foreach (var zone in _diagram.Zones ?? new List<Zone>())
        {
            using var pen = new Pen(ExamColors.Line, 1.5f) { DashStyle = DashStyle.Dash };
            g.DrawRectangle(pen, zone.X, zone.Y, zone.W, zone.H);
            TextRenderer.DrawText(g, zone.Label, small, new Point(zone.X + 6, zone.Y + 4), ExamColors.Muted);
        }
        foreach (var link in _diagram.Links ?? new List<List<string>>())
        {
            var a = _diagram.Nodes.FirstOrDefault(n => link.Count > 1 && n.Id == link[0]);
            var b = _diagram.Nodes.FirstOrDefault(n => link.Count > 1 && n.Id == link[1]);
            if (a is null || b is null) continue;
            using var pen = new Pen(ExamColors.Muted, 1.5f);
            PointF from = new(a.X + a.W / 2f, a.Y + a.H / 2f), to = new(b.X + b.W / 2f, b.Y + b.H / 2f);
            g.DrawLine(pen, from, to);
            if (link.Count > 2)
                TextRenderer.DrawText(g, link[2], small, new Point((int)((from.X + to.X) / 2) + 4, (int)((from.Y + to.Y) / 2) - 16), ExamColors.Muted);
        }
        foreach (var node in _diagram.Nodes)
        {
            var rect = new RectangleF(node.X, node.Y, node.W, node.H);
            var picked = _picked.Contains(node.Id);
            var fill = _key is { } key ? (key.Contains(node.Id) ? ExamColors.CorrectTint : picked ? ExamColors.WrongTint : ExamColors.Page)
                : picked ? ExamColors.TintStrong : ExamColors.Page;
            var stroke = _key is { } k && k.Contains(node.Id) ? ExamColors.Correct
                : picked ? (_key is null ? ExamColors.Accent : ExamColors.Danger) : ExamColors.Line;
            using var brush = new SolidBrush(fill);
            using var pen = new Pen(stroke, picked || _key?.Contains(node.Id) == true ? 2.5f : 1.5f);
            if (node.Shape == "ellipse")
            {
                g.FillEllipse(brush, rect);
                g.DrawEllipse(pen, rect);
            }
            else
            {
                using var path = rect.RoundedRect(6);
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, node.Label, font, Rectangle.Round(rect), ExamColors.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
