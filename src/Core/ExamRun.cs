/*
 * Holds the in-memory state of one exam session: responses, flags, checked (locked) items with
 * their check results, closed case-study sections, the current index, and an optional review pass.
 * The constructor restores state from the session's Progress. Each mutation that changes state
 * goes through Touch, which sets Dirty and raises Changed; Snapshot copies the state back into a
 * Progress and by default clears Dirty. Under section lock, leaving a case study through GoTo
 * closes it, and CanVisit then refuses its items. Time is local UTC shifted by ServerOffset,
 * measured against the session's start and deadline.
 */
namespace SyteNor.Core;

/// <summary>The running session: navigation, answers, flags, timing and persistence mirroring — pure logic, no UI.</summary>
public sealed class ExamRun
{
    /// <summary>
    /// Keyed by item id; an entry exists only for a non-empty response.
    /// </summary>
    private readonly Dictionary<string, ItemResponse> _responses = new(StringComparer.Ordinal);
    private readonly HashSet<string> _flags = new(StringComparer.Ordinal);
    private readonly HashSet<string> _checked = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled only by ApplyCheck and not included in Snapshot.
    /// </summary>
    private readonly Dictionary<string, ReviewItem> _checkResults = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of case studies that can no longer be entered under section lock.
    /// </summary>
    private readonly HashSet<string> _closed = new(StringComparer.Ordinal);
    /// <summary>
    /// Ordered item indices walked by Next and Previous while a review pass is active; null
    /// otherwise.
    /// </summary>
    private List<int>? _reviewPass;

    public ExamRun(SessionPayload session, TimeSpan serverOffset = default)
    {
        Session = session;
        ServerOffset = serverOffset;
        var progress = session.Progress ?? new Progress();
        foreach (var (id, response) in progress.Responses) _responses[id] = response;
        foreach (var id in progress.Flags) _flags.Add(id);
        foreach (var id in progress.Checked) _checked.Add(id);
        foreach (var id in progress.ClosedSections) _closed.Add(id);
        // The saved index is clamped into range: a Current of 12 with 10 items becomes 9, and with
        // no items it becomes 0.
        this.Index = Math.Clamp(progress.Current, 0, Math.Max(0, Items.Count - 1));
        // If the saved item sits in a closed section, the first visitable item is used instead;
        // FirstOrDefault yields 0 when none is visitable.
        if (!this.CanVisit(this.Index)) this.Index = Enumerable.Range(0, Items.Count).FirstOrDefault(this.CanVisit);
        Dirty = false;
    }

    public SessionPayload Session { get; }
    public IReadOnlyList<ExamItem> Items => Session.Items;
    public int Index { get; private set; }
    public ExamItem Current => Items[Index];

    /// <summary>Fires on every answer/flag/navigation change.</summary>
    public event Action? Changed;
    public bool Dirty { get; private set; }

    public bool IsPractice => !Session.IsExamMode;
    public TimeSpan ServerOffset { get; set; }

    // ---- items & state ----

    public CaseStudy? CaseStudyOf(ExamItem item) => item.CaseStudy is null ? null
        : Session.CaseStudies.FirstOrDefault(c => c.Id == item.CaseStudy);

    public ItemResponse? ResponseFor(ExamItem item) => _responses.TryGetValue(item.Id, out var r) ? r : null;

    public bool IsLocked(ExamItem item) => _checked.Contains(item.Id);

    public bool SetResponse(ExamItem item, ItemResponse? response)
    {
        // Locked items refuse changes and report false, with no Touch.
        if (this.IsLocked(item)) return false;
        // A null or empty response removes the entry, so StateOf reports Unanswered.
        if (response is null || IsEmpty(response)) _responses.Remove(item.Id);
        else _responses[item.Id] = response;
        this.Touch();
        return true;
    }

    public OptionResult ToggleOption(ExamItem item, string optionId)
    {
        if (this.IsLocked(item)) return OptionResult.Locked;
        // Works on a copy, so the stored response is only replaced and never changed in place.
        var chosen = this.ResponseFor(item)?.Options?.ToList() ?? new List<string>();
        if (item.Type == "single")
        {
            // Clicking the option that is already chosen changes nothing and raises no Changed.
            if (chosen.Count == 1 && chosen[0] == optionId) return OptionResult.Unchanged;
            this.SetResponse(item, new ItemResponse { Options = [optionId] });
            return OptionResult.Changed;
        }
        // Deselecting is always allowed; adding past Choose returns TooMany, so with Choose 2 and
        // a, b chosen, adding c is refused, and a null Choose means no cap.
        if (chosen.Contains(optionId)) chosen.Remove(optionId);
        else if (chosen.Count >= (item.Choose ?? int.MaxValue)) return OptionResult.TooMany;
        else chosen.Add(optionId);
        // Sorted with ordinal comparison, so the order of clicks does not affect the stored
        // answer.
        this.SetResponse(item, new ItemResponse { Options = chosen.Order(StringComparer.Ordinal).ToList() });
        return OptionResult.Changed;
    }

    public OptionResult ToggleRegion(ExamItem item, string nodeId)
    {
        if (this.IsLocked(item)) return OptionResult.Locked;
        // With the default of 1 a new pick replaces the old one, so [n1] then n2 gives [n2]; with
        // a larger count, picks beyond it return TooMany.
        var need = item.SelectCount ?? 1;
        var picked = this.ResponseFor(item)?.Regions?.ToList() ?? new List<string>();
        if (picked.Contains(nodeId)) picked.Remove(nodeId);
        else if (need == 1) picked = [nodeId];
        else if (picked.Count >= need) return OptionResult.TooMany;
        else picked.Add(nodeId);
        this.SetResponse(item, new ItemResponse { Regions = picked });
        return OptionResult.Changed;
    }

    public ItemState StateOf(ExamItem item)
    {
        var r = this.ResponseFor(item);
        if (r is null || IsEmpty(r)) return ItemState.Unanswered;
        return IsComplete(item, r) ? ItemState.Complete : ItemState.Incomplete;
    }

    /// <summary>Whether a response has every piece the item type requires (counted items all filled).</summary>
    public static bool IsComplete(ExamItem item, ItemResponse r) => item.Type switch
    {
        "single" => r.Options?.Count == 1,
        "multiple" => r.Options?.Count == item.Choose,
        "ordering" => r.Order?.Count == (item.Items?.Count ?? 0),
        "matching" => r.Matches is not null && (item.Items ?? []).All(i => r.Matches.ContainsKey(i.Id)),
        "hotspot" => r.Regions?.Count == (item.SelectCount ?? 1),
        _ => false,
    };

    /// <summary>
    /// True only when all four collections are null or empty.
    /// </summary>
    private static bool IsEmpty(ItemResponse r) => r.Options is not { Count: > 0 } && r.Order is not { Count: > 0 }
        && r.Matches is not { Count: > 0 } && r.Regions is not { Count: > 0 };

    public bool IsFlagged(ExamItem item) => _flags.Contains(item.Id);

    public void ToggleFlag(ExamItem item)
    {
        // Remove returns false when the id is absent, in which case it is added: a toggle.
        if (!_flags.Remove(item.Id)) _flags.Add(item.Id);
        this.Touch();
    }

    public ReviewItem? CheckResult(ExamItem item) => _checkResults.TryGetValue(item.Id, out var r) ? r : null;

    /// <summary>
    /// Does not check the lock itself; afterwards the item is locked and a response from the result
    /// replaces the learner's.
    /// </summary>
    public void ApplyCheck(ExamItem item, ReviewItem result)
    {
        _checked.Add(item.Id);
        _checkResults[item.Id] = result;
        if (result.Response is not null) _responses[item.Id] = result.Response;
        this.Touch();
    }

    // ---- navigation ----

    public bool CanVisit(int index) => index >= 0 && index < Items.Count
        && !(Session.SectionLock && Items[index].CaseStudy is { } cs && _closed.Contains(cs));

    /// <summary>Case study being abandoned when the shown tab would move to <paramref name="target"/> under section lock.</summary>
    public string? SectionLeftBy(int target) =>
        !Session.SectionLock || target == Index || target < 0 || target >= Items.Count ? null
        : Current.CaseStudy is { } cs && Items[target].CaseStudy != cs && !_closed.Contains(cs) ? cs : null;

    public void CloseSection(string caseStudy)
    {
        // Add returns false for an already closed section, so there is no Touch.
        if (_closed.Add(caseStudy)) this.Touch();
    }

    public bool IsClosed(string caseStudy) => _closed.Contains(caseStudy);

    public bool GoTo(int index)
    {
        if (!this.CanVisit(index)) return false;
        // The section closes before the move, so it cannot be reentered.
        if (this.SectionLeftBy(index) is { } left) this.CloseSection(left);
        this.Index = index;
        this.Touch();
        return true;
    }

    public int? NextIndex()
    {
        if (_reviewPass is { } pass)
        {
            var at = pass.IndexOf(this.Index);
            // If the current index is not in the pass, IndexOf gives -1 and the search starts from
            // the first entry; the cast to int? makes "nothing left" null instead of 0.
            return pass.Skip(at + 1).Where(this.CanVisit).Cast<int?>().FirstOrDefault();
        }
        for (var i = Index + 1; i < Items.Count; i++) if (this.CanVisit(i)) return i;
        return null;
    }

    public int? PreviousIndex()
    {
        if (_reviewPass is { } pass)
        {
            var at = pass.IndexOf(this.Index);
            // At the first entry, or outside the pass, there is no previous one.
            return at > 0 ? pass.Take(at).Where(this.CanVisit).Cast<int?>().LastOrDefault() : null;
        }
        for (var i = Index - 1; i >= 0; i--) if (this.CanVisit(i)) return i;
        return null;
    }

    public bool InReviewPass => _reviewPass is not null;
    public ReviewFilter? ReviewPassFilter { get; private set; }

    public bool StartReview(ReviewFilter filter)
    {
        // The Incomplete filter takes unanswered and partly answered items alike; any other filter
        // value takes every visitable item.
        var pass = Enumerable.Range(0, Items.Count).Where(this.CanVisit).Where(i => filter switch
        {
            ReviewFilter.Incomplete => this.StateOf(Items[i]) != ItemState.Complete,
            ReviewFilter.Marked => this.IsFlagged(Items[i]),
            _ => true,
        }).ToList();
        // An empty pass leaves the state unchanged.
        if (pass.Count == 0) return false;
        _reviewPass = pass;
        this.ReviewPassFilter = filter;
        // pass[0] is visitable, but moving there can still close the current case study.
        this.GoTo(pass[0]);
        return true;
    }

    public void EndReview()
    {
        _reviewPass = null;
        this.ReviewPassFilter = null;
        // Dirty is left unchanged because the pass is not part of Snapshot.
        this.Changed?.Invoke();
    }

    public int CountIncomplete => Items.Count(i => this.StateOf(i) != ItemState.Complete);
    public int CountMarked => Items.Count(this.IsFlagged);

    public DateTime ServerNow(DateTime localUtc) => localUtc + ServerOffset;

    /// <summary>
    /// Null when there is no deadline; clamped at zero, so a deadline of 10:30 at server time 10:31
    /// gives zero.
    /// </summary>
    public TimeSpan? Remaining(DateTime localUtc) => Session.DeadlineUtc is { } dl
        ? (dl - this.ServerNow(localUtc) is var r && r > TimeSpan.Zero ? r : TimeSpan.Zero)
        : null;

    /// <summary>
    /// Not clamped; it can be negative if the adjusted clock is before StartedUtc.
    /// </summary>
    public TimeSpan Elapsed(DateTime localUtc) => this.ServerNow(localUtc) - Session.StartedUtc;

    /// <summary>
    /// Always false when there is no deadline.
    /// </summary>
    public bool TimeIsUp(DateTime localUtc) => this.Remaining(localUtc) is { } r && r <= TimeSpan.Zero;

    // ---- persistence mirror ----

    public Progress Snapshot(bool markClean = true)
    {
        // Passing false lets a caller read the state without marking it saved.
        if (markClean) Dirty = false;
        return new Progress
        {
            Responses = _responses.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
            Flags = _flags.ToList(),
            Current = Index,
            Checked = _checked.ToList(),
            ClosedSections = _closed.ToList(),
        };
    }

    private void Touch()
    {
        // Dirty is set before Changed fires, so handlers see the new flag.
        this.Dirty = true;
        this.Changed?.Invoke();
    }
}
