/*
 * Draws the result screens over a ScoreReport: one score bar per domain, and a two-pane review of
 * each answer. DomainBar paints a domain's title, its rating text coloured by the rating's prefix,
 * and a rounded track filled to the domain's percent. In ReviewAnswersView, the filter combo
 * drives Fill, which rebuilds the list of question indices and selects the first row. That
 * selection fires ShowSelected, which replaces the detail pane with an ItemPanel, set beside a
 * CaseStudyPanel in a splitter when the item's case study is found. Strike-out sets are kept per
 * item id, so they persist while switching questions.
 */
using SyteNor.Core;

namespace SyteNor.UI.Exam;

internal sealed class DomainBar : Control
{
    private readonly DomainScore _score;
    public DomainBar(DomainScore score)
    {
        _score = score; DoubleBuffered = true; Size = new Size(820, 44);
        Margin = new Padding(0, 0, 0, 4);
        // Screen readers get the same rating and count that OnPaint draws, since the bar has no
        // child text controls.
        AccessibleName = $"{score.Name}: {score.Rating}, {score.Correct} of {score.Total}";
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(ExamColors.Page);
        using var titleFont = ExamColors.Body(10.5f);
        using var small = ExamColors.Body(9.5f);
        TextRenderer.DrawText(g, $"{_score.Number}. {_score.Name}", titleFont, new Rectangle(0, 2, 420, 20), ExamColors.Text,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        // The colour is picked by prefix: ratings starting with "Above" are green, ones starting
        // with "Near" use the flag colour, and every other rating is drawn as danger.
        var color = _score.Rating.StartsWith("Above") ? ExamColors.Correct
            : _score.Rating.StartsWith("Near") ? ExamColors.Flag
            : ExamColors.Danger;
        TextRenderer.DrawText(g, $"{_score.Rating} · {_score.Correct}/{_score.Total}", small, new Rectangle(560, 4, 260, 20), color,
            TextFormatFlags.Right);
        var track = new RectangleF(0, 26, Width - 2, 10);
        using (var b = new SolidBrush(Color.FromArgb(236, 239, 238))) using (var p = SelroNix.Ui.Fluent.RoundedRect(track, 5)) g.FillPath(b, p);
        // A zero percent leaves the grey track empty instead of drawing a minimum-width stub.
        if (_score.Percent > 0)
        {
            using var b = new SolidBrush(ExamColors.Accent);
            // The fill is at least 10 wide, so a small share still shows a rounded cap: at the
            // default width the track is 818, so 1% gives 8.18, which is raised to 10, while 50%
            // gives 409.
            using var p = SelroNix.Ui.Fluent.RoundedRect(new RectangleF(0, 26, Math.Max(10, track.Width * _score.Percent / 100f), 10), 5);
            g.FillPath(b, p);
        }
    }
}

internal sealed class ReviewAnswersView : Panel
{
    private readonly ScoreReport _report;
    /// <summary>
    /// Rows are owner-drawn, and each item is a boxed int index into the report's Items, not the
    /// item itself.
    /// </summary>
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 34, IntegralHeight = false };
    private readonly Panel _detail = new() { Dock = DockStyle.Fill, BackColor = ExamColors.Page };
    private readonly ComboBox _filter = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Keyed by item id; each set is handed to ItemPanel and reused when that question is shown
    /// again.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _struck = new();
    /// <summary>
    /// Maps the current list rows to report item indices after filtering.
    /// </summary>
    private List<int> _shown = new();

    public ReviewAnswersView(ScoreReport report)
    {
        _report = report;
        Dock = DockStyle.Fill; BackColor = ExamColors.Line;
        var left = new Panel { Dock = DockStyle.Left, Width = 250, BackColor = ExamColors.Canvas, Padding = new Padding(10) };
        _filter.Items.AddRange(new object[] { "All questions", "Incorrect only", "Marked for review" });
        _filter.SelectedIndex = 0;
        _filter.Font = ExamColors.Body(10);
        _filter.SelectedIndexChanged += delegate { this.Fill(); };
        _list.Font = ExamColors.Body(10);
        _list.BackColor = ExamColors.Canvas;
        _list.DrawItem += this.DrawRow;
        _list.SelectedIndexChanged += delegate { this.ShowSelected(); };
        left.Controls.Add(_list);
        // Docked controls lay out in reverse order of adding, so the filter added last takes the
        // top edge, this spacer sits under it, and the list fills the rest.
        left.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 8, BackColor = ExamColors.Canvas });
        left.Controls.Add(_filter);
        Controls.Add(_detail);
        // Added after _detail, so the left panel docks first and the detail pane fills the
        // remaining width.
        Controls.Add(left);
        // Runs after the handlers are attached, so the initial selection already shows the first
        // question.
        this.Fill();
    }

    private void Fill()
    {
        var wrongOnly = _filter.SelectedIndex == 1;
        var markedOnly = _filter.SelectedIndex == 2;
        // Filter index 1 keeps items whose review is not Correct, index 2 keeps items whose id is
        // in Flags, and index 0 keeps every item.
        _shown = Enumerable.Range(0, _report.Items.Count)
            .Where(i => (!wrongOnly || !this.Review(i).Correct)
                && (!markedOnly || _report.Flags.Contains(_report.Items[i].Id))).ToList();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var index in _shown) _list.Items.Add(index);
        _list.EndUpdate();
        // Setting the selection raises SelectedIndexChanged, which shows the question; with no
        // rows, ShowSelected is called directly so the detail pane is cleared.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        else this.ShowSelected();
    }

    /// <summary>
    /// Looks the review up by item id with a linear search, and falls back to a ReviewItem carrying
    /// only the Id when the report has none.
    /// </summary>
    private ReviewItem Review(int index) =>
        _report.Review.FirstOrDefault(r => r.Id == _report.Items[index].Id) ?? new ReviewItem { Id = _report.Items[index].Id };

    private void DrawRow(object? sender, DrawItemEventArgs e)
    {
        // A negative index arrives when there is no item to draw, for example when the list is
        // empty.
        if (e.Index < 0) return;
        var index = (int)_list.Items[e.Index]!;
        using var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? ExamColors.TintStrong : ExamColors.Canvas);
        e.Graphics.FillRectangle(bg, e.Bounds);
        var icon = this.Review(index).Correct ? "✔" : "✖";
        TextRenderer.DrawText(e.Graphics, icon, _list.Font, new Point(e.Bounds.X + 8, e.Bounds.Y + 8),
            this.Review(index).Correct ? ExamColors.Correct : ExamColors.Danger);
        // Numbers come from the position in the full report, so a question keeps its number under
        // every filter.
        TextRenderer.DrawText(e.Graphics, $"Question {index + 1}", _list.Font, new Point(e.Bounds.X + 32, e.Bounds.Y + 8), ExamColors.Text);
        if (_report.Flags.Contains(_report.Items[index].Id))
            TextRenderer.DrawText(e.Graphics, "⚑", _list.Font, new Point(e.Bounds.Right - 26, e.Bounds.Y + 8), ExamColors.Flag);
    }

    private void ShowSelected()
    {
        // The list is copied before removing, so the control collection is not changed during
        // enumeration; old panels are disposed, not just detached.
        foreach (var child in _detail.Controls.Cast<Control>().ToList()) { _detail.Controls.Remove(child); child.Dispose(); }
        // With no selection the pane stays empty.
        if (_list.SelectedItem is not int index) return;
        var item = _report.Items[index];
        // The set is created on the first visit and stored, so strikes made now are there next
        // time.
        if (!_struck.TryGetValue(item.Id, out var struck)) struck = _struck[item.Id] = new HashSet<string>();
        var panel = new ItemPanel(item, null, struck, this.Review(index), index + 1, _report.Items.Count) { Dock = DockStyle.Fill };
        // The split view is used only when the item names a case study and the report contains it;
        // otherwise the item panel fills the pane alone.
        if (item.CaseStudy is string csId && _report.CaseStudies.FirstOrDefault(c => c.Id == csId) is { } cs)
        {
            var split = new SplitContainer { Dock = DockStyle.Fill, BackColor = ExamColors.Line, SplitterWidth = 5 };
            split.Panel1.Controls.Add(new CaseStudyPanel(cs) { Dock = DockStyle.Fill });
            split.Panel2.Controls.Add(panel);
            _detail.Controls.Add(split);
            // The splitter is set once the split is wide enough for it, since the view is built
            // before it is docked, while the pane is still narrow. It uses 42% of the pane width
            // with a floor of 260: 1000 gives 420, while 500 gives 210, which is raised to 260.
            void Place(object? sender, EventArgs e)
            {
                if (split.Width < 260 + split.SplitterWidth + split.Panel2MinSize) return;
                split.SizeChanged -= Place;
                split.SplitterDistance = Math.Max(260, (int)(_detail.ClientSize.Width * 0.42));
            }
            split.SizeChanged += Place;
            Place(split, EventArgs.Empty);
        }
        else _detail.Controls.Add(panel);
    }
}
