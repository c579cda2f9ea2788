/*
 * Lets the student assign each item to one target. `_matches` maps an item id to a target id, so
 * an item can sit in at most one place. There is one `TileList` for the unplaced items and one per
 * target. Drops and box clicks call `Place`, which edits `_matches`, then `Refill` rebuilds every
 * list and `AnswerChanged` sends a copy. `_picked` carries the tile last selected in any list, so
 * clicking another list's box can place it without dragging.
 */
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// <summary>
///     Drag each item on the left onto the one it matches on the right. Dragging it back
///     returns an item to the left.
/// </summary>
internal sealed class MatchingAnswer : TableLayoutPanel
{
    private readonly ExamItem _item;
    private readonly TileList _source;
    /// <summary>
    /// Kept in the order of `item.Targets`, which is also the top-to-bottom order in `_right`.
    /// </summary>
    private readonly List<(Choice Target, TileList List)> _targets;
    private readonly FlowLayoutPanel _right;
    private readonly Dictionary<string, string> _matches;
    private Choice? _picked;    // the item the keyboard or a click has taken up

    public MatchingAnswer(ExamItem item, ItemResponse? response)
    {
        _item = item;
        _source = new TileList("Items", "Every item is placed.", false);
        _targets = new List<(Choice, TileList)>();
        _right = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, BackColor = ExamColors.Page, Margin = new Padding(16, 0, 0, 0) };
        // The response's dictionary is copied so edits never reach it.
        _matches = response?.Matches != null
            ? new Dictionary<string, string>(response.Matches)
            : new Dictionary<string, string>();

        ColumnCount = 2;
        AutoSize = true;
        BackColor = ExamColors.Page;
        Margin = new Padding(0, 8, 0, 0);
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        Controls.Add(_source, 0, 0);
        Controls.Add(_right, 1, 0);

        // A drop on the left list clears the item's match, returning it to the unplaced list.
        _source.Dropped += (drag, _) => Place(drag.Choice, null);
        _source.BoxClicked += _ => Place(_picked, null);
        _source.SelectionChanged += (_, c) => Pick(c, _source);
        foreach (var target in item.Targets ?? new List<Choice>())
        {
            // Each target list is titled with the target's own text.
            var list = new TileList(target.Text, "Drop items here", false);
            list.Dropped += (drag, _) => Place(drag.Choice, target.Id);
            list.BoxClicked += _ => Place(_picked, target.Id);
            list.SelectionChanged += (_, c) => Pick(c, list);
            _targets.Add((target, list));
            _right.Controls.Add(list);
        }
        Refill();
    }

    public event Action<ItemResponse>? AnswerChanged;

    public bool ReadOnlyAnswer
    {
        set
        {
            _source.ReadOnlyAnswer = value;
            foreach (var (_, list) in _targets) list.ReadOnlyAnswer = value;
        }
    }

    /// <summary>Review: marks each placed item right or wrong; unplaced items count as wrong.</summary>
    public void ShowKey(Dictionary<string, string> key)
    {
        // A placed item is right only when the key maps it to the same target; an item missing
        // from the key counts as wrong.
        var verdicts = _matches.ToDictionary(kv => kv.Key,
            kv => key.TryGetValue(kv.Key, out var t) && t == kv.Value);
        foreach (var (_, list) in _targets) list.ShowVerdicts(verdicts);
        // Items still on the left are all marked wrong.
        _source.ShowVerdicts((_item.Items ?? new List<Choice>())
            .Where(i => !_matches.ContainsKey(i.Id))
            .ToDictionary(i => i.Id, _ => false));
    }

    public void FitWidth(int width)
    {
        // Example: width 1000 gives the left list 420 − 8 = 412, and each target list 1000 − 412 −
        // 24 = 564.
        var left = (int)(width * 0.42) - 8;
        _source.FitWidth(left);
        foreach (var (_, list) in _targets) list.FitWidth(width - left - 24);
    }

    private void Pick(Choice? choice, TileList from)
    {
        // A deselect sets `_picked` to null too, so a later box click places nothing.
        _picked = choice;
        if (choice == null) return;
        // Clearing every other list keeps a single picked tile across the whole control.
        if (from != _source) _source.Select(null);
        foreach (var (_, list) in _targets) if (list != from) list.Select(null);
    }

    private void Place(Choice? choice, string? targetId)
    {
        if (choice == null || _source.ReadOnlyAnswer) return;
        // Assigning an already placed item overwrites its entry, which moves it to the new target.
        if (targetId == null) _matches.Remove(choice.Id);
        else _matches[choice.Id] = targetId;
        // The tiles are about to be rebuilt, so the pick is dropped.
        _picked = null;
        Refill();
        AnswerChanged?.Invoke(new ItemResponse { Matches = new Dictionary<string, string>(_matches) });
    }

    private void Refill()
    {
        var all = _item.Items ?? new List<Choice>();
        _source.SetItems(all.Where(i => !_matches.ContainsKey(i.Id)));
        foreach (var (target, list) in _targets)
            list.SetItems(all.Where(i => _matches.TryGetValue(i.Id, out var t) && t == target.Id));
    }
}
