/*
 * Stacks one `OptionRow` per option, laying them out by hand in `Stack`, which reruns when a row
 * resizes or the width changes. Choosing is only reported through `OptionClicked`; the owner then
 * calls `ShowSelection` to show the result. Strike marks go straight into the set handed in by the
 * caller.
 */
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// <summary>
///     Multiple-choice options stacked with a fixed gap; rows can be struck out as excluded.
/// </summary>
internal sealed class OptionList : Panel
{
    private const int Gap = 8;
    private readonly ExamItem _item;
    /// <summary>
    /// The same set object the caller passed in, so strikes made here are seen by the caller.
    /// </summary>
    private readonly HashSet<string> _struck;
    private readonly List<OptionRow> _rows = new();

    public OptionList(ExamItem item, HashSet<string> struck)
    {
        _item = item;
        _struck = struck;
        BackColor = ExamColors.Page;
        Margin = new Padding(0, 6, 0, 0);
        foreach (var option in item.Options ?? new List<Choice>())
        {
            // The item type "multiple" selects the row style for many answers; any other type gets
            // single-choice rows.
            var row = new OptionRow(option, item.Type == "multiple")
            {
                Struck = struck.Contains(option.Id)
            };
            row.Chosen += () => OptionClicked?.Invoke(option.Id);
            // Strike-through is a personal mark on an excluded option; it is kept in the
            // shared set, not in the answer.
            row.StrikeToggled += () =>
            {
                row.Struck = !row.Struck;
                if (row.Struck) _struck.Add(option.Id); else _struck.Remove(option.Id);
            };
            // A row that grows, for example after its text wraps, pushes the rows below it down.
            row.SizeChanged += (_, _) => Stack();
            _rows.Add(row);
            Controls.Add(row);
        }
        Stack();
    }

    private void Stack()
    {
        var y = 0;
        foreach (var row in _rows)
        {
            row.Location = new Point(0, y);
            y += row.Height + Gap;
        }
        // Example: rows 40 and 60 high put y at 48 then 116, so the height is 108, with no gap
        // after the last row. An empty list gets height 1.
        Height = Math.Max(1, y - Gap);
    }

    /// <summary>Raised with the option's id when a row is chosen.</summary>
    public event Action<string>? OptionClicked;

    public bool ReadOnlyAnswer { set { foreach (var row in _rows) row.ReadOnlyAnswer = value; } }

    public void ShowSelection(IReadOnlyCollection<string> selected)
    {
        // Only changes what each row shows; nothing is stored here.
        foreach (var row in _rows) row.Selected = selected.Contains(row.Option.Id);
    }

    /// <summary>
    ///     Review: options in the key are marked correct, other chosen options wrong.
    /// </summary>
    public void ShowKey(IReadOnlyCollection<string> key, IReadOnlyCollection<string> given)
    {
        // Key options show as correct even if not chosen, chosen options outside the key as wrong,
        // and the rest show no mark.
        foreach (var row in _rows)
            row.Verdict = key.Contains(row.Option.Id) ? OptionVerdict.Key
                : given.Contains(row.Option.Id) ? OptionVerdict.Wrong : OptionVerdict.None;
    }

    /// <summary>
    ///     Keyboard shortcut: chooses the option whose id is that letter. False when the current
    ///     item has no such option, so the shortcut stays silent.
    /// </summary>
    public bool ChooseByLetter(char letter)
    {
        // The match ignores case, so 'b' finds the option with id "B".
        var row = _rows.FirstOrDefault(r => string.Equals(r.Option.Id, letter.ToString(),
            StringComparison.OrdinalIgnoreCase));
        if (row == null) return false;
        // Raises the same event a click on the row would.
        OptionClicked?.Invoke(row.Option.Id);
        return true;
    }

    public void FitWidth(int width)
    {
        Width = width;
        foreach (var row in _rows) row.FitWidth(width);
        // New widths can change row heights, so the rows are stacked again.
        Stack();
    }
}
