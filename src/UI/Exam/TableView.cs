/*
 * Lays out and paints a table: a shaded header row from the table's Columns, then one row per
 * entry of Rows, with grid lines between cells. FitWidth must run first, because it fills the
 * column widths and row heights that OnPaint reads and sets Height to their total.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// <summary>
/// A table exhibit drawn as a grid with a header row and lines between the
/// cells.
/// </summary>
internal sealed class TableView : Control
{
    private readonly Table _table;
    private int[] _rowHeights = Array.Empty<int>();
    private float[] _colWidths = Array.Empty<float>();

    public TableView(Table table)
    {
        _table = table;
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = ExamColors.Page;
        Margin = new Padding(0, 8, 0, 8);
        AccessibleRole = AccessibleRole.Table;
    }

    /// <summary>Lays the table out at the given width (the columns shared out by
    /// their content) and sets the height.</summary>
    public void FitWidth(int width)
    {
        Width = width;
        using var g = CreateGraphics();
        using var font = ExamColors.Body(10.5f);
        using var bold = ExamColors.Body(10.5f, FontStyle.Bold);
        // With no column names, one column is still laid out.
        int cols = Math.Max(1, _table.Columns.Count);
        // Each weight is the column's longest text across the header and all rows, clamped to
        // 6..60; for example, lengths 3, 20 and 100 give weights 6, 20 and 60.
        var weights = Enumerable.Range(0, cols).Select(c => Math.Clamp(
            new[] { _table.Columns.ElementAtOrDefault(c) ?? "" }
                .Concat(_table.Rows.Select(r => r.ElementAtOrDefault(c) ?? ""))
                .Max(s => s.Length), 6, 60)).ToArray();
        int total = weights.Sum();
        // Splits the width, less 2 border pixels, by weight: at width 502 with a weight total of
        // 86, the first column gets 500 * 6 / 86 ≈ 34.9.
        _colWidths = weights.Select(w => (width - 2f) * w / total).ToArray();

        var heights = new List<int> { Measure(g, bold, _table.Columns) };
        heights.AddRange(_table.Rows.Select(r => Measure(g, font, r)));
        _rowHeights = heights.ToArray();
        Height = _rowHeights.Sum() + 2;
        Invalidate();
    }

    private int Measure(Graphics g, Font font, List<string> cells)
    {
        // Takes the tallest wrapped cell in the row; subtracting 16 matches the 8-pixel side
        // insets that OnPaint uses for text.
        int h = Enumerable.Range(0, _colWidths.Length).Max(c =>
            TextRenderer.MeasureText(g, cells.ElementAtOrDefault(c) ?? "", font,
                new Size((int)_colWidths[c] - 16, int.MaxValue),
                TextFormatFlags.WordBreak).Height);
        return h + 14;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Before FitWidth there is no layout to draw.
        if (_colWidths.Length == 0) return;
        using var font = ExamColors.Body(10.5f);
        using var bold = ExamColors.Body(10.5f, FontStyle.Bold);
        using var pen = new Pen(ExamColors.Line);
        using var head = new SolidBrush(ExamColors.Tint);

        int y = 0;
        for (int r = 0; r < _rowHeights.Length; r++)
        {
            // Row 0 is the header, so body row r reads Rows[r - 1].
            var cells = r == 0 ? _table.Columns : _table.Rows[r - 1];
            if (r == 0) g.FillRectangle(head, 0, 0, Width - 1, _rowHeights[0]);
            float x = 0;
            for (int c = 0; c < _colWidths.Length; c++)
            {
                var rect = new Rectangle((int)x + 8, y + 7, (int)_colWidths[c] - 16,
                    _rowHeights[r] - 10);
                TextRenderer.DrawText(g, cells.ElementAtOrDefault(c) ?? "",
                    r == 0 ? bold : font, rect, ExamColors.Text,
                    TextFormatFlags.WordBreak);
                x += _colWidths[c];
                // Only the inner dividers are drawn here; the outer edge comes from the final
                // rectangle.
                if (c < _colWidths.Length - 1) g.DrawLine(pen, x, y, x, y + _rowHeights[r]);
            }
            y += _rowHeights[r];
            g.DrawLine(pen, 0, y, Width - 1, y);
        }
        g.DrawRectangle(pen, 0, 0, Width - 1, y);
    }
}
