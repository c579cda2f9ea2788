/*
 * Lets the student build an ordered answer from an item's steps. `_order`, a list of step ids, is
 * the only state that matters. Each button, drop or box click goes through `MoveTile` or `Shift`,
 * which edit `_order`. `Refill` then rebuilds both tile lists from it, and `AnswerChanged` fires
 * with a fresh copy. The source list shows every step not in `_order`, and selection is kept in
 * one list at a time.
 */
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// <summary>
///     Put the steps in the right order.
///     Two lists (available steps, answer area); Add/Remove/Up/Down buttons and drag.
/// </summary>
internal sealed class OrderingAnswer : TableLayoutPanel
{
    private readonly ExamItem _item;
    private readonly TileList _source;
    private readonly TileList _answer;
    private readonly FlowLayoutPanel _buttons;
    private List<string> _order;

    public OrderingAnswer(ExamItem item, ItemResponse? response)
    {
        _item = item;
        _source = new TileList("Steps", "Every step is in the answer area.", false);
        _answer = new TileList("Answer area - in order", "Drag the steps here in the right order.", true);
        _buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
            Margin = new Padding(6, 40, 6, 0), BackColor = ExamColors.Page };
        // `ToList` makes a new list, so edits here never change the list held by the incoming
        // response.
        _order = response?.Order?.ToList() ?? new List<string>();

        ColumnCount = 3;
        AutoSize = true;
        BackColor = ExamColors.Page;
        Margin = new Padding(0, 8, 0, 0);
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

        _buttons.Controls.Add(ArrowButton("Add  →", "Move the selected step to the end of the answer",
            () => MoveTile(_source.Selected, _answer, _order.Count)));
        _buttons.Controls.Add(ArrowButton("←  Remove", "Move the selected step back",
            () => MoveTile(_answer.Selected, _source, 0)));
        _buttons.Controls.Add(ArrowButton("↑  Up", "Move the selected step up", () => Shift(-1)));
        _buttons.Controls.Add(ArrowButton("↓  Down", "Move the selected step down", () => Shift(1)));
        Controls.Add(_source, 0, 0);
        Controls.Add(_buttons, 1, 0);
        Controls.Add(_answer, 2, 0);

        _source.Dropped += (drag, at) => MoveTile(drag.Choice, _source, at);
        _answer.Dropped += (drag, at) => MoveTile(drag.Choice, _answer, at);
        // Clicking a list's empty box pulls the other list's selected tile into it; with nothing
        // selected, `MoveTile` returns at once.
        _source.BoxClicked += _ => MoveTile(_answer.Selected, _source, 0);
        _answer.BoxClicked += _ => MoveTile(_source.Selected, _answer, _order.Count);
        // Keeping selection to one list stops Add and Remove from both seeing a selected tile.
        _source.SelectionChanged += (_, c) => { if (c != null) _answer.Select(null); };
        _answer.SelectionChanged += (_, c) => { if (c != null) _source.Select(null); };
        Refill();
    }

    public event Action<ItemResponse>? AnswerChanged;

    public bool ReadOnlyAnswer
    {
        set
        {
            // Only `_source.ReadOnlyAnswer` is read back later, as the single edit lock for the
            // whole control.
            _source.ReadOnlyAnswer = _answer.ReadOnlyAnswer = value;
            foreach (Control button in _buttons.Controls) button.Enabled = !value;
        }
    }

    /// <summary>Review: marks each step of the given order right or wrong against the key.</summary>
    public void ShowKey(List<string> key)
        => _answer.ShowVerdicts(_order.Select((id, i) => (id, ok: i < key.Count && key[i] == id))
            .ToDictionary(x => x.id, x => x.ok));

    public void FitWidth(int width)
    {
        // Each list gets half of what is left after the button column and 30 pixels of slack,
        // never below 160. For example, width 800 with a 124-wide button column gives (800 − 124 −
        // 30) / 2 = 323, while width 400 gives 123 and is raised to 160.
        var column = Math.Max(160, (width - _buttons.PreferredSize.Width - 30) / 2);
        _source.FitWidth(column);
        _answer.FitWidth(column);
    }

    private void MoveTile(Choice? choice, TileList to, int at)
    {
        if (choice == null || _source.ReadOnlyAnswer) return;
        var from = _order.IndexOf(choice.Id);
        if (from >= 0) _order.RemoveAt(from);
        // Moving to the source only needs the removal above; the source tiles are recomputed from
        // `_order`.
        if (to == _answer)
        {
            // Example: with order a,b,c,d, dragging a to drop point 2 removes it, giving b,c,d.
            // The drop point becomes 1, so the result is b,a,c,d and not b,c,a,d.
            if (from >= 0 && from < at) at--;    // taking it out shifts the drop point
            // The clamp keeps a drop point past the end, or below zero, a valid insert position.
            _order.Insert(Math.Clamp(at, 0, _order.Count), choice.Id);
        }
        Refill();
        // `Refill` replaces the tiles, so the moved step is selected again to allow a further
        // button press.
        to.Select(choice);
        AnswerChanged?.Invoke(new ItemResponse { Order = _order.ToList() });
    }

    private void Shift(int by)
    {
        var choice = _answer.Selected;
        if (choice == null) return;
        var at = _order.IndexOf(choice.Id);
        var to = at + by;
        // Moving up from the first step or down from the last one is a no-op; `at < 0` covers a
        // selected tile whose id is not in `_order`.
        if (at < 0 || to < 0 || to >= _order.Count) return;
        (_order[at], _order[to]) = (_order[to], _order[at]);
        Refill();
        _answer.Select(choice);
        AnswerChanged?.Invoke(new ItemResponse { Order = _order.ToList() });
    }

    private void Refill()
    {
        var all = _item.Items ?? new List<Choice>();
        // Answer tiles follow `_order`, with each id resolved to its `Choice` from the item.
        _answer.SetItems(_order.Select(id => all.First(i => i.Id == id)));
        // Source tiles keep the item's own order, minus the ones already placed.
        _source.SetItems(all.Where(i => !_order.Contains(i.Id)));
        // Both lists are re-fitted at their current widths so the new tiles get sized.
        _source.FitWidth(_source.Width);
        _answer.FitWidth(_answer.Width);
    }

    private static Button ArrowButton(string text, string tip, Action click)
    {
        var button = new Button
        {
            Text = text, Width = 112, Height = 36, FlatStyle = FlatStyle.Flat,
            BackColor = Color.White, ForeColor = ExamColors.AccentDark,
            Font = ExamColors.Body(10f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 8), AccessibleName = tip,
            Cursor = Cursors.Hand, FlatAppearance = { BorderColor = ExamColors.Accent }
        };
        button.Click += (_, _) => click();
        return button;
    }
}
