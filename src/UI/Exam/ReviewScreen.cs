/*
 * Presents every exam item as a box in a wrapping grid below a summary and three filter buttons.
 * It reports the user's choice through ItemChosen and ReviewRequested instead of navigating
 * itself. Relayout computes each box's rectangle into _boxes and stacks the header controls above
 * the grid. The painter and both mouse handlers read that same list, so Relayout rebuilds it on
 * every resize. _run.CanVisit gates the hand cursor, the click and the locked look, so an item it
 * refuses can't be chosen here.
 */
using SyteNor.Core;

namespace SyteNor.UI.Exam;

using Ui = SelroNix.Ui;

/// <summary>Pre-submit review modelled closely on the real exam's Review screen: a numbered
/// grid where each question shows Answered/Incomplete/Unanswered, a flag if marked, and "CS"
/// on items that belong to a case study. Clicking a question navigates to it
/// (respecting the visit rule); the filter buttons request a filtered review.</summary>
internal sealed class ReviewScreen : Panel
{
    public event Action<int>? ItemChosen;
    public event Action<ReviewFilter>? ReviewRequested;

    private readonly ExamRun _run;
    private readonly Panel _grid = new() { BackColor = ExamColors.Page };
    /// <summary>
    /// Grid-relative box rectangles paired with item indexes, kept in item order.
    /// </summary>
    private readonly List<(Rectangle bounds, int index)> _boxes = new();
    /// <summary>
    /// The item index under the pointer, or -1 when there is none. It drives the hover fill.
    /// </summary>
    private int _hover = -1;
    private const int BoxW = 168, BoxH = 58, Gap = 10;
    private readonly Label _heading, _summary;
    private readonly FlowLayoutPanel _buttons;

    public ReviewScreen(ExamRun run)
    {
        _run = run;
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = ExamColors.Page;
        Padding = new Padding(36, 24, 36, 24);
        Ui.FluentInput.DarkScrollBars(this);

        _heading = new Label
        {
            Text = "Review screen",
            AutoSize = true,
            Font = ExamColors.Body(17f, FontStyle.Bold),
            ForeColor = ExamColors.AccentDark,
            Location = new Point(36, 22),
        };
        _summary = new Label
        {
            AutoSize = true,
            Font = ExamColors.Body(11f),
            ForeColor = ExamColors.Muted,
            Location = new Point(36, 62),
            Text = $"{run.Items.Count - run.CountIncomplete} answered · {run.CountIncomplete} incomplete or unanswered · {run.CountMarked} marked for review. " +
                   "Click a question to go to it.",
        };
        _buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Location = new Point(36, 96),
            BackColor = ExamColors.Page,
            WrapContents = false,
        };
        var filters = new (string Label, ReviewFilter Filter)[]
        {
            ("Review all", ReviewFilter.All),
            ("Review incomplete", ReviewFilter.Incomplete),
            ("Review marked", ReviewFilter.Marked),
        };
        foreach (var (label, filter) in filters)
        {
            var b = ExamButton.Make(label, light: true);
            // Each iteration's deconstructed filter is a fresh variable, so every button raises
            // its own filter.
            b.Click += (_, _) => ReviewRequested?.Invoke(filter);
            _buttons.Controls.Add(b);
        }

        Controls.Add(_heading);
        Controls.Add(_summary);
        Controls.Add(_buttons);
        Controls.Add(_grid);

        _grid.Paint += PaintGrid;
        _grid.MouseMove += (_, e) =>
        {
            int h = _boxes.FindIndex(c => c.bounds.Contains(e.Location));
            int on = h < 0 ? -1 : _boxes[h].index;
            // The grid repaints only when the hovered item changes, not on every move within one
            // box.
            if (on == _hover) return;
            _hover = on;
            _grid.Cursor = on >= 0 && _run.CanVisit(on) ? Cursors.Hand : Cursors.Default;
            _grid.Invalidate();
        };
        _grid.MouseClick += (_, e) =>
        {
            var hit = _boxes.FirstOrDefault(c => c.bounds.Contains(e.Location));
            // A miss returns the default tuple, which has an empty rectangle and index 0. The
            // bounds are tested rather than the index, since index 0 would pick question 1.
            if (hit.bounds != Rectangle.Empty && _run.CanVisit(hit.index)) ItemChosen?.Invoke(hit.index);
        };
        Resize += (_, _) => Relayout();
        Relayout();
    }

    private void Relayout()
    {
        // The width never drops below one box plus a gap.
        int width = Math.Max(BoxW + Gap, ClientSize.Width - Padding.Horizontal);
        // The extra Gap covers the last column, which needs no trailing gap. An 800-wide area
        // gives 810 / 178 = 4 columns.
        int columns = Math.Max(1, (width + Gap) / (BoxW + Gap));
        _boxes.Clear();
        for (int i = 0; i < _run.Items.Count; i++)
        {
            int col = i % columns, row = i / columns;
            _boxes.Add((new Rectangle(col * (BoxW + Gap), row * (BoxH + Gap), BoxW, BoxH), i));
        }
        // AutoScrollPosition.Y is zero or negative, so adding it keeps the header placed in
        // scrolled coordinates along with the content.
        int y = AutoScrollPosition.Y + 22;
        _heading.Location = new Point(36, y);
        _summary.Location = new Point(36, _heading.Bottom + 8);
        _buttons.Location = new Point(36, _summary.Bottom + 14);
        _grid.Location = new Point(36, _buttons.Bottom + 20);
        // Ceiling division: 10 items in 4 columns need 3 rows, giving a grid height of 3 * 68 + 10
        // = 214.
        int rows = (_run.Items.Count + columns - 1) / columns;
        _grid.Size = new Size(width, rows * (BoxH + Gap) + Gap);
        _grid.Invalidate();
    }

    private void PaintGrid(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var small = ExamColors.Body(10.5f, FontStyle.Bold);
        using var tiny = ExamColors.Body(9f);
        foreach (var (bounds, index) in _boxes)
        {
            var item = _run.Items[index];
            bool allowed = _run.CanVisit(index);
            var state = _run.StateOf(item);
            bool flagged = _run.IsFlagged(item);
            // Locked takes priority over hover, so a box that can't be visited never looks
            // clickable. Unfinished items get a warm tint.
            Color fill = !allowed ? Color.FromArgb(238, 238, 238)
                : index == _hover ? ExamColors.Hover
                : state == ItemState.Complete ? Color.White
                : Color.FromArgb(255, 248, 231);
            Color border = !allowed ? ExamColors.Line : state == ItemState.Complete ? ExamColors.Line : Color.FromArgb(224, 176, 76);
            // The half-pixel inset keeps the 1-pixel stroke inside the box bounds.
            using var path = Ui.Fluent.RoundedRect(new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, bounds.Width - 1, bounds.Height - 1), 6);
            using var fillBrush = new SolidBrush(fill);
            // The current item gets a thicker accent outline, whatever its state.
            using var pen = new Pen(index == _run.Index ? ExamColors.Accent : border, index == _run.Index ? 2f : 1f);
            g.FillPath(fillBrush, path);
            g.DrawPath(pen, path);
            TextRenderer.DrawText(g, $"Question {index + 1}", small, new Point(bounds.X + Gap, bounds.Y + 8), allowed ? ExamColors.Text : ExamColors.Muted);
            // Locked text replaces the state. Any state other than Incomplete or Complete shows as
            // Unanswered.
            string status = !allowed ? "Locked (case study left)" : state switch
            {
                ItemState.Incomplete => "Incomplete",
                ItemState.Complete => "Answered",
                _ => "Unanswered",
            };
            TextRenderer.DrawText(g, status, tiny, new Point(bounds.X + Gap, bounds.Y + 32), state == ItemState.Complete || !allowed ? ExamColors.Muted : ExamColors.Flag);
            if (flagged) TextRenderer.DrawText(g, "⚑", small, new Point(bounds.Right - 24, bounds.Y + 8), ExamColors.Flag);
            if (item.CaseStudy != null) TextRenderer.DrawText(g, "CS", tiny, new Point(bounds.Right - 26, bounds.Y + 32), ExamColors.AccentDark);
        }
    }
}
