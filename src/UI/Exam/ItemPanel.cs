/*
 * Builds the screen for one exam item as a single scrolling column: an optional question number,
 * the stem, a hint chosen by item type, exhibit buttons, one answer control picked by item type, a
 * warning line and a hidden feedback box. The candidate's response and lock state come from the
 * review result when one is given, otherwise from the run. Option and diagram clicks go through
 * the run's toggle methods, and the control is then redrawn from the response the run has stored.
 * ShowResult freezes the answer and fills in the feedback. Fit recomputes one column width on
 * resize and handle creation and pushes it into every control registered for fitting.
 */
using SelroNix.Ui;
using SyteNor.Core;

namespace SyteNor.UI.Exam;

internal static class ExamRunExtensions
{
    /// <summary>
    /// Exposes the run's session-level SectionLock flag as a call on the run itself.
    /// </summary>
    public static bool SectionLock(this ExamRun run) => run.Session.SectionLock;
}

/// <summary>
/// One item: ordinary WinForms controls stacked down a single scrolling column.
/// </summary>
internal sealed class ItemPanel : Panel
{
    private readonly ExamItem _item;
    private readonly ExamRun? _run;
    private readonly TableLayoutPanel _column;
    private readonly ReadOnlyText _stem;
    private readonly Label _hint;
    private readonly Label _warning;
    private readonly Panel _feedback;
    private readonly Label _verdict;
    private readonly ReadOnlyText _explanation;
    private readonly Label _reference;
    private readonly OptionList? _options;
    private readonly OrderingAnswer? _ordering;
    private readonly MatchingAnswer? _matching;
    private readonly DiagramView? _diagram;
    /// <summary>
    /// Controls whose width FitTo sets by hand; filled by Add when fit is true.
    /// </summary>
    private readonly List<Control> _fitted;
    /// <summary>
    /// Set while FitTo runs, so a nested Fit, such as one from a Resize raised by the size changes,
    /// returns at once.
    /// </summary>
    private bool _fitting;
    /// <summary>
    /// Starts at -1 so the first Fit never matches it, because a computed width is at least 320.
    /// </summary>
    private int _fittedWidth = -1;

    public ItemPanel(ExamItem item, ExamRun? run, HashSet<string> struck,
                     ReviewItem? review = null, int? number = null, int? total = null)
    {
        _item = item;
        _run = run;
        _fitted = new List<Control>();
        _column = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, BackColor = ExamColors.Page,
            Location = new Point(0, 0),
        };
        // One column at 100 percent, so every control sits in its own row.
        _column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _stem = new ReadOnlyText(12);
        _hint = new Label { AutoSize = true, ForeColor = ExamColors.Muted, BackColor = ExamColors.Page,
                            Margin = new Padding(0, 4, 0, 4) };
        _warning = new Label { AutoSize = true, ForeColor = ExamColors.Danger, BackColor = ExamColors.Page,
                               Margin = new Padding(0, 4, 0, 0), Visible = false };
        _feedback = new Panel { BackColor = ExamColors.CorrectTint, Margin = new Padding(0, 16, 0, 0),
                                Padding = new Padding(16, 12, 16, 14), Visible = false };
        _verdict = new Label { AutoSize = true, Dock = DockStyle.Top,
                               Font = ExamColors.Body(12, FontStyle.Bold) };
        _explanation = new ReadOnlyText(11) { Dock = DockStyle.Top };
        _reference = new Label { AutoSize = true, Dock = DockStyle.Top, ForeColor = ExamColors.Muted,
                                 Font = ExamColors.Body(9.5f) };
        AutoScroll = true;
        BackColor = ExamColors.Page;
        Padding = new Padding(36, 24, 36, 28);
        Controls.Add(_column);
        FluentInput.DarkScrollBars(this);

        if (number is not null)
            Add(new Label { Text = $"Question {number} of {total}", AutoSize = true,
                            ForeColor = ExamColors.Muted, Font = ExamColors.Body(10),
                            Margin = new Padding(0, 0, 0, 8) });
        _stem.SetText(item.Stem);
        Add(_stem, fit: true);

        _hint.Font = ExamColors.Body(10.5f, FontStyle.Italic);
        _hint.Text = item.Type switch
        {
            "multiple" => $"Choose {Words(item.Choose ?? 2)}.",
            "ordering" => "Drag the steps into the answer area in the right order (or select a step and use the buttons).",
            "matching" => "Drag each item into the box it belongs to (or select an item, then click the box).",
            "hotspot" => (item.SelectCount ?? 1) == 1
                ? "Click your answer in the diagram."
                : $"Click {Words(item.SelectCount ?? 1)} places in the diagram.",
            _ => "",
        };
        if (_hint.Text.Length > 0) Add(_hint);

        var exhibits = item.Exhibits;
        if (exhibits is { Count: > 0 })
        {
            var row = new FlowLayoutPanel { AutoSize = true, BackColor = ExamColors.Page,
                                            Margin = new Padding(0, 6, 0, 4) };
            foreach (var exhibit in exhibits)
            {
                var button = ExamButton.Make("Exhibit: " + exhibit.Title, light: true);
                // FindForm is called at click time, so the exhibit window gets whatever form holds
                // the panel by then.
                button.Click += (_, _) => ExhibitWindow.Show(FindForm(), exhibit);
                row.Controls.Add(button);
            }
            Add(row);
        }

        // A review's stored response takes precedence over the run's; anything shown as a review
        // is always locked.
        var response = review?.Response ?? run?.ResponseFor(item);
        var locked = review is not null || (run?.IsLocked(item) ?? false);
        // A hotspot without a diagram, or an unknown type, gets no answer control, so every
        // answer-control field stays null.
        switch (item.Type)
        {
            case "single" or "multiple":
                _options = new OptionList(item, struck);
                _options.ShowSelection(response?.Options ?? new List<string>());
                _options.OptionClicked += OnOptionClicked;
                Add(_options, fit: true);
                break;
            case "ordering":
                _ordering = new OrderingAnswer(item, response);
                // Ordering and matching controls report the whole response, which replaces the
                // run's copy; with no run (review) the change is dropped.
                _ordering.AnswerChanged += r => _run?.SetResponse(_item, r);
                Add(_ordering, fit: true);
                break;
            case "matching":
                _matching = new MatchingAnswer(item, response);
                _matching.AnswerChanged += r => _run?.SetResponse(_item, r);
                Add(_matching, fit: true);
                break;
            case "hotspot" when item.Diagram is not null:
                _diagram = new DiagramView(item.Diagram, groupSelect: true);
                _diagram.ShowPicked(response?.Regions ?? new List<string>());
                _diagram.NodeClicked += OnNodeClicked;
                Add(_diagram, fit: true);
                break;
        }

        _warning.Font = ExamColors.Body(10.5f);
        Add(_warning);

        // Top-docked controls stack in reverse order of adding, so the verdict shows first, then
        // the explanation, then the reference.
        _feedback.Controls.Add(_reference);
        _feedback.Controls.Add(_explanation);
        _feedback.Controls.Add(_verdict);
        Add(_feedback, fit: true);
        // The explanation's height changes as its text rewraps, so the box around it is resized to
        // match.
        _explanation.ContentsResized += (_, _) => SizeFeedback();

        if (locked) ReadOnlyAnswer();
        // A result already recorded makes the item open with its feedback showing.
        var result = review ?? run?.CheckResult(item);
        if (result is not null) ShowResult(result);

        Resize += (_, _) => Fit();
        HandleCreated += (_, _) => Fit();
    }

    public ExamItem Item => _item;

    // Everything is one vertical column; every control keeps its own font.
    private void Add(Control c, bool fit = false)
    {
        _column.Controls.Add(c);
        if (fit) _fitted.Add(c);
    }

    // Freeze an item the candidate has already finished with.
    private void ReadOnlyAnswer()
    {
        if (_options is not null) _options.ReadOnlyAnswer = true;
        if (_ordering is not null) _ordering.ReadOnlyAnswer = true;
        if (_matching is not null) _matching.ReadOnlyAnswer = true;
        if (_diagram is not null) _diagram.ReadOnlyAnswer = true;
    }

    public void ShowResult(ReviewItem result)
    {
        ReadOnlyAnswer();
        var key = result.Key;
        var response = result.Response;

        // The selection is redrawn from the result's response before the key is marked, so the
        // marks match what was graded.
        if (_options is not null && key?.Options is { } correctOptions)
        {
            _options.ShowSelection(response?.Options ?? new List<string>());
            _options.ShowKey(correctOptions, response?.Options ?? new List<string>());
        }
        if (_ordering is not null && key?.Order is { } order) _ordering.ShowKey(order);
        if (_matching is not null && key?.Matches is { } matches) _matching.ShowKey(matches);
        if (_diagram is not null && key?.Regions is { } regions)
        {
            _diagram.ShowPicked(response?.Regions ?? new List<string>());
            _diagram.ShowKey(regions);
        }

        // Unanswered means no response, or all four answer lists are null or empty; for example,
        // an empty Options list with the rest null sums to 0.
        var unanswered = response is null || (response.Options?.Count ?? 0) + (response.Order?.Count ?? 0)
                                          + (response.Matches?.Count ?? 0) + (response.Regions?.Count ?? 0) == 0;
        // Both wrong and unanswered take the danger colour; only the text tells them apart.
        _verdict.Text = result.Correct ? "✔  Correct" : unanswered ? "✖  Not answered" : "✖  Incorrect";
        _verdict.ForeColor = result.Correct ? ExamColors.Correct : ExamColors.Danger;
        _feedback.BackColor = result.Correct ? ExamColors.CorrectTint : ExamColors.WrongTint;
        _explanation.BackColor = _feedback.BackColor;
        var answered = AnswerText(key);
        _explanation.SetText((answered == null ? "" : $"**Answer:** {answered}\n\n") + result.Explanation);
        _reference.Text = string.IsNullOrWhiteSpace(result.Reference) ? "" : "Objective: " + result.Reference;
        _reference.Visible = _reference.Text.Length > 0;
        _feedback.Visible = true;
        _warning.Visible = false;
        // Forced because the width may be unchanged while the now-visible feedback box still needs
        // sizing.
        Fit(force: true);
    }

    private string? AnswerText(AnswerKey? key)
    {
        // Only the first non-empty part of the key, in the order options, order, matches, regions,
        // is described.
        if (key is null) return null;
        if (key.Options is { Count: > 0 } ids)
            return string.Join(", ", ids);
        // Ids are mapped to item text, falling back to the id; with items a "Start" and b "Stop",
        // order [b, a] gives "Stop → Start".
        if (key.Order is { Count: > 0 } order)
            return string.Join(" → ", order.Select(id => _item.Items?.FirstOrDefault(i => i.Id == id)?.Text ?? id));
        // A key entry whose item or target is not found leaves that side as empty text.
        if (key.Matches is { Count: > 0 } matches)
            return string.Join("; ", matches.Select(kv =>
                _item.Items?.FirstOrDefault(i => i.Id == kv.Key)?.Text + " → " +
                _item.Targets?.FirstOrDefault(t => t.Id == kv.Value)?.Text));
        if (key.Regions is { Count: > 0 } regions)
            return string.Join(", ", regions.Select(HighlightName));
        return null;
    }

    private void SizeFeedback()
    {
        // Example: verdict 24 + explanation 100 + visible reference 18 + 4 + padding 12 + 14 + 6
        // gives 178.
        var height = _verdict.Height + _explanation.Height + (_reference.Visible ? _reference.Height + 4 : 0) + _feedback.Padding.Vertical + 6;
        if (_feedback.Height != height) _feedback.Height = height;
    }

    // Controls wrap within the measure: the column is the measure, capped at a
    // comfortable reading width.
    private const int MaxWidth = 1100;

    private void Fit(bool force = false)
    {
        if (_fitting) return;
        // Room for the scroll bar is reserved before it appears, so the width stays steady when it
        // shows up. Example: a client width of 900, padding 72 and a 17-pixel bar give 811; a 1400
        // client with the bar showing gives 1328, capped to 1100.
        var width = Math.Max(320, ClientSize.Width - Padding.Horizontal
                                      - (VerticalScroll.Visible ? 0 : SystemInformation.VerticalScrollBarWidth));
        width = Math.Min(width, MaxWidth);
        // Without force, an unchanged width skips the relayout.
        if (!force && width == _fittedWidth) return;

        _fitting = true;
        try { FitTo(width); }
        finally { _fitting = false; }
        _fittedWidth = width;
    }

    private void FitTo(int width)
    {
        // The measure is one column: left at the padding, right edge free.
        _column.Left = Padding.Left;
        _column.Width = width;
        // A height of 0 leaves the auto-sized column free to grow downwards but no wider than the
        // measure.
        _column.MaximumSize = new Size(width, 0);
        foreach (var control in _fitted)
        {
            switch (control)
            {
                case ReadOnlyText rt: rt.Width = width; break;
                case OptionList ol: ol.FitWidth(width); break;
                case OrderingAnswer oa: oa.FitWidth(width); break;
                case MatchingAnswer ma: ma.FitWidth(width); break;
                // Diagrams get at most 980 pixels even when the column is wider.
                case DiagramView dv: dv.FitWidth(Math.Min(width, 980)); break;
                case Panel p when p == _feedback:
                    p.Width = width;
                    // The explanation fills the box minus its horizontal padding, 16 + 16 = 32
                    // here.
                    _explanation.Width = width - p.Padding.Horizontal;
                    SizeFeedback();
                    break;
            }
        }
        // Both labels auto-size, so the maximum width is what makes them wrap.
        _warning.MaximumSize = _hint.MaximumSize = new Size(width, 0);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys A to H without Ctrl or Alt map to letters, for example Keys.C to 'C'; the key
        // counts as handled only when an option took it.
        if (_options is not null && !e.Control && !e.Alt && e.KeyCode is >= Keys.A and <= Keys.H)
            e.Handled = _options.ChooseByLetter((char)('A' + (e.KeyCode - Keys.A)));
    }

    // Letter keys A-H for single/multiple options.
    public bool HandleLetter(char letter) => _options?.ChooseByLetter(letter) ?? false;

    private void OnOptionClicked(string id)
    {
        // With no run, as in review, clicks change nothing.
        if (_run is null) return;
        var result = _run.ToggleOption(_item, id);
        // The text is always set but shows only when the run refused a pick for exceeding the
        // limit.
        _warning.Visible = result == OptionResult.TooMany;
        _warning.Text = $"You can choose only {Words(_item.Choose ?? 2)}. Clear one of your choices first.";
        // The redraw uses the run's stored response, so the screen matches what was recorded, even
        // after a refused pick.
        _options!.ShowSelection(_run.ResponseFor(_item)?.Options ?? new List<string>());
    }

    /// <summary>
    /// Counts 1 to 5 are spelled out; any other number, such as 7, stays as digits.
    /// </summary>
    private static string Words(int n) => n switch { 1 => "one", 2 => "two", 3 => "three", 4 => "four", 5 => "five", _ => n.ToString() };

    private void OnNodeClicked(string id)
    {
        if (_run is null) return;
        var result = _run.ToggleRegion(_item, id);
        _warning.Visible = result == OptionResult.TooMany;
        _warning.Text = $"You can pick only {Words(_item.SelectCount ?? 1)}. Click one of your picks to clear it first.";
        _diagram!.ShowPicked(_run.ResponseFor(_item)?.Regions ?? new List<string>());
    }

    /// <summary>
    /// Falls back to a generic phrase when the id matches no node or the node's label is empty.
    /// </summary>
    private string HighlightName(string id) =>
        _item.Diagram?.Nodes.FirstOrDefault(n => n.Id == id) is { } node && node.Label.Length > 0
            ? node.Label : "the highlighted place";
}
