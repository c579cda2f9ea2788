/*
 * Shows a titled box of answer tiles that can be picked with the mouse or the arrow keys, dragged
 * to another such list, and coloured right or wrong. Relayout turns the items into stacked tile
 * rectangles kept index-for-index with the items, and hit testing, insertion and painting all read
 * them. Pressing a tile selects it, and moving past the system drag distance starts a drag
 * carrying a TileDrag. The list under the cursor tracks an insertion index and raises Dropped with
 * it. Items change only through SetItems.
 */
using System.Drawing.Drawing2D;
using SelroNix.Ui;
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// <summary>
/// A list of answer tiles: a tile can be dragged to another list or chosen with
/// the up and down keys.
/// </summary>
internal sealed class TileList : Control
{
    private readonly List<Choice> _items = new();
    private readonly List<RectangleF> _tiles = new();
    private Choice? _selected;
    private Point _down;
    private bool _pressed;
    /// <summary>
    /// Index where a dragged tile would land, or -1 when no drag is over the list.
    /// </summary>
    private int _insertAt = -1;
    /// <summary>
    /// Keyed by a choice's Id; when this is null or lacks a key, the tile is coloured by selection
    /// only.
    /// </summary>
    private Dictionary<string, bool>? _verdicts;

    private const int TitleH = 30, Pad = 10, Gap = 8;

    public TileList(string title, string emptyText, bool numbered)
    {
        Title = title;
        EmptyText = emptyText;
        Numbered = numbered;
        DoubleBuffered = true;
        ResizeRedraw = true;
        AllowDrop = true;
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
        BackColor = ExamColors.Page;
        Margin = new Padding(0, 0, 0, Pad);
        AccessibleRole = AccessibleRole.List;
        AccessibleName = title;
    }

    public string Title { get; }
    public string EmptyText { get; }
    public bool Numbered { get; }
    public bool ReadOnlyAnswer { get; set; }
    public IReadOnlyList<Choice> Items => _items;
    public Choice? Selected => _selected;

    /// <summary>A tile dragged here, with its insertion index.</summary>
    public event Action<TileDrag, int /*insertIndex*/>? Dropped;
    /// <summary>The user clicked in the box outside every tile.</summary>
    public event Action<TileList>? BoxClicked;
    /// <summary>The selection moved (click or keyboard).</summary>
    public event Action<TileList, Choice?>? SelectionChanged;

    public void SetItems(IEnumerable<Choice> items)
    {
        _items.Clear();
        _items.AddRange(items);
        // Drops a selection that is no longer among the new items, so it never points outside the
        // list.
        if (_selected != null && !_items.Contains(_selected)) _selected = null;
        Relayout();
    }

    public void Select(Choice? choice)
    {
        // Accepts only a choice already in the list and otherwise clears; unlike clicks and arrow
        // keys, it raises no SelectionChanged.
        _selected = choice is not null && _items.Contains(choice) ? choice : null;
        Invalidate();
    }

    /// <summary>Shows each tile as right or wrong (the verdict state).</summary>
    public void ShowVerdicts(Dictionary<string, bool>? verdicts)
    {
        _verdicts = verdicts;
        Invalidate();
    }

    public void FitWidth(int width)
    {
        Width = width;
        Relayout();
    }

    private void Relayout()
    {
        _tiles.Clear();
        using var font = ExamColors.Body(10.5f);
        float y = Pad + TitleH + Pad;
        // Reserves 48 pixels for the number column, or 34 for the drag handle, when measuring
        // wrapped text, so it is measured at the width OnPaint draws it in.
        int w = Width - Pad * 2 - (Numbered ? 48 : 34);
        foreach (var it in _items)
        {
            int h = TextRenderer.MeasureText(it.Text, font, new Size(w, int.MaxValue),
                TextFormatFlags.WordBreak).Height + 18;
            // Tiles are at least 40 pixels tall; the measured text height gets 18 pixels of
            // padding.
            _tiles.Add(new RectangleF(Pad, y, Width - Pad * 2, Math.Max(40, h)));
            y += Math.Max(40, h) + Gap;
        }
        int minH = Pad * 2 + TitleH + 56;
        // The gap after the last tile is removed: two 40-pixel tiles end y at 50 + 48 + 48 = 146,
        // giving Height 146 + 10 - 8 = 148. An empty list still gets 106 pixels for its empty
        // text.
        Height = Math.Max(minH, (int)Math.Ceiling(y) + Pad - (_items.Count > 0 ? Gap : 0));
        Invalidate();
    }

    private int TileAt(Point p) => _tiles.FindIndex(t => t.Contains(p));

    /// <summary>
    /// A point above a tile's vertical midpoint inserts before that tile; a point below every
    /// midpoint appends.
    /// </summary>
    private int InsertIndexAt(Point p)
    {
        for (int i = 0; i < _tiles.Count; i++)
            if (p.Y < _tiles[i].Y + _tiles[i].Height / 2f) return i;
        return _tiles.Count;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (ReadOnlyAnswer || e.Button != MouseButtons.Left) return;
        // A press outside every tile raises BoxClicked instead of selecting.
        int i = TileAt(e.Location);
        if (i >= 0)
        {
            _selected = _items[i];
            _pressed = true;
            _down = e.Location;
            SelectionChanged?.Invoke(this, _selected);
            Invalidate();
        }
        else BoxClicked?.Invoke(this);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_pressed || _selected is null || ReadOnlyAnswer) return;
        // The drag starts only once the pointer has moved at least the system drag width from the
        // press point, measured as horizontal plus vertical distance.
        if (Math.Abs(e.X - _down.X) + Math.Abs(e.Y - _down.Y) < SystemInformation.DragSize.Width) return;
        // Cleared first so that one press starts at most one drag; DoDragDrop returns only when
        // the drag ends.
        _pressed = false;
        DoDragDrop(new TileDrag(this, _selected), DragDropEffects.Move);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = false;
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        // Refuses the drag while read-only or when the data is not a TileDrag; with effect None,
        // no drop follows.
        if (ReadOnlyAnswer || e.Data?.GetData(typeof(TileDrag)) is not TileDrag)
        {
            e.Effect = DragDropEffects.None;
            return;
        }
        e.Effect = DragDropEffects.Move;
        // Drag coordinates are in screen space, so they are converted to client coordinates first;
        // the list repaints only when the index changes.
        int at = InsertIndexAt(PointToClient(new Point(e.X, e.Y)));
        if (at != _insertAt) { _insertAt = at; Invalidate(); }
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        _insertAt = -1;
        Invalidate();
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        // Without a tracked index the tile goes to the end. The index counts positions in this
        // list's current order, including the dragged tile when it comes from this same list.
        int at = _insertAt < 0 ? _items.Count : _insertAt;
        _insertAt = -1;
        if (e.Data?.GetData(typeof(TileDrag)) is TileDrag drag) Dropped?.Invoke(drag, at);
        Invalidate();
    }

    /// <summary>
    /// Up and Down are claimed as input keys so that they reach OnKeyDown instead of moving focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData)
        => keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_items.Count == 0) return;
        // With nothing selected, i is -1, so both Down and Up pick the first item; at either end
        // the index is clamped and the selection stays put.
        int i = _selected is null ? -1 : _items.IndexOf(_selected);
        if (e.KeyCode == Keys.Down && !e.Alt)
        { _selected = _items[Math.Min(_items.Count - 1, i + 1)];
          SelectionChanged?.Invoke(this, _selected); Invalidate(); e.Handled = true; }
        if (e.KeyCode == Keys.Up && !e.Alt)
        { _selected = _items[Math.Max(0, i - 1)];
          SelectionChanged?.Invoke(this, _selected); Invalidate(); e.Handled = true; }
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(ExamColors.Page);
        using (var box = Fluent.RoundedRect(new RectangleF(.5f, .5f, Width - 2, Height - 2), 8))
        using (var fill = new SolidBrush(ExamColors.Canvas))
        using (var pen = new Pen(Focused ? ExamColors.AccentDark : ExamColors.Line, Focused ? 1.6f : 1f))
        { g.FillPath(fill, box); g.DrawPath(pen, box); }

        using var title = ExamColors.Body(10f, FontStyle.Bold);
        TextRenderer.DrawText(g, Title, title, new Rectangle(Pad, 7, Width - Pad * 2, 23),
            ExamColors.AccentDark, TextFormatFlags.EndEllipsis);

        using var font = ExamColors.Body(10.5f);
        if (_items.Count == 0)
            TextRenderer.DrawText(g, EmptyText, font,
                new Rectangle(Pad, Pad + TitleH, Width - Pad * 2, Height - TitleH - 20),
                ExamColors.Muted,
                TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);

        for (int i = 0; i < _items.Count; i++)
        {
            var rect = _tiles[i];
            var c = _items[i];
            // Verdicts outrank selection: a judged tile shows right or wrong colours whether or
            // not it is selected.
            bool? verdict = _verdicts is not null && _verdicts.TryGetValue(c.Id, out var v) ? v : null;
            var fillCol = verdict == true ? ExamColors.CorrectTint
                : verdict == false ? ExamColors.WrongTint
                : ReferenceEquals(c, _selected) ? ExamColors.TintStrong : Color.White;
            var border = verdict == true ? ExamColors.Correct
                : verdict == false ? ExamColors.Danger
                : ReferenceEquals(c, _selected) ? ExamColors.Accent : Color.FromArgb(184, 194, 192);
            using var path = Fluent.RoundedRect(rect, 6);
            using var fill = new SolidBrush(fillCol);
            using var pen = new Pen(border, ReferenceEquals(c, _selected) || verdict != null ? 2f : 1.2f);
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
            int x = (int)rect.X + Pad;
            if (Numbered)
            {
                using var num = ExamColors.Body(10f, FontStyle.Bold);
                TextRenderer.DrawText(g, (i + 1) + ".", num,
                    new Rectangle(x, (int)rect.Y, 28, (int)rect.Height),
                    ExamColors.AccentDark, TextFormatFlags.VerticalCenter);
                x += 30;
            }
            else
            {
                // Drag handle.
                using var brush = new SolidBrush(Color.FromArgb(160, 168, 167));
                for (int r = 0; r < 3; r++)
                    for (int cIdx = 0; cIdx < 2; cIdx++)
                        g.FillEllipse(brush, x + cIdx * 5, rect.Y + rect.Height / 2f - 7 + r * 5, 3, 3);
                x += 16;
            }
            TextRenderer.DrawText(g, c.Text, font,
                new Rectangle(x, (int)rect.Y + 9, (int)rect.Right - x - 8, (int)rect.Height - 12),
                ExamColors.Text, TextFormatFlags.WordBreak);
        }

        if (_insertAt >= 0)
        {
            // The marker sits just above the target tile, below the last tile when appending, or
            // under the title when the list is empty.
            float y = _insertAt < _tiles.Count ? _tiles[_insertAt].Y - 4f
                : _tiles.Count > 0 ? _tiles[^1].Bottom + 4f : Pad + TitleH + 4f;
            using var pen = new Pen(ExamColors.Accent, 3f);
            g.DrawLine(pen, Pad, y, Width - Pad, y);
        }
    }
}

/// <summary>Drag payload: the tile and the list it comes from.</summary>
internal sealed record TileDrag(TileList From, Choice Choice);
