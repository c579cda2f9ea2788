using SyteNor.Core;
using Xunit;

namespace SyteNor.Tests;

public class ExamRunTests
{
    private static SessionPayload Session(bool sectionLock = false, Progress? progress = null) => new()
    {
        Mode = "exam",
        SectionLock = sectionLock,
        Items =
        [
            new ExamItem { Id = "q1", Type = "single" },
            new ExamItem { Id = "q2", Type = "multiple", Choose = 2 },
            new ExamItem { Id = "q3", Type = "single", CaseStudy = "cs" },
            new ExamItem { Id = "q4", Type = "single", CaseStudy = "cs" },
            new ExamItem { Id = "q5", Type = "hotspot", SelectCount = 1 },
        ],
        Progress = progress ?? new Progress(),
    };

    [Fact]
    public void Options_follow_the_item_type_and_the_lock()
    {
        var run = new ExamRun(Session());
        var single = run.Items[0];
        var multiple = run.Items[1];
        Assert.Equal(OptionResult.Changed, run.ToggleOption(single, "A"));
        Assert.Equal(OptionResult.Unchanged, run.ToggleOption(single, "A"));
        Assert.Equal(OptionResult.Changed, run.ToggleOption(single, "B"));
        Assert.Equal(["B"], run.ResponseFor(single)!.Options!);

        run.ToggleOption(multiple, "C");
        Assert.Equal(ItemState.Incomplete, run.StateOf(multiple));
        run.ToggleOption(multiple, "A");
        Assert.Equal(OptionResult.TooMany, run.ToggleOption(multiple, "D"));
        Assert.Equal(["A", "C"], run.ResponseFor(multiple)!.Options!);
        Assert.Equal(ItemState.Complete, run.StateOf(multiple));
        run.ToggleOption(multiple, "A");
        run.ToggleOption(multiple, "C");
        Assert.Equal(ItemState.Unanswered, run.StateOf(multiple));

        run.ApplyCheck(single, new ReviewItem { Id = "q1", Correct = true });
        Assert.Equal(OptionResult.Locked, run.ToggleOption(single, "A"));
        Assert.False(run.SetResponse(single, null));
        Assert.Equal(OptionResult.Locked, run.ToggleRegion(single, "n"));
    }

    [Fact]
    public void A_hotspot_pick_replaces_the_last_and_flags_toggle()
    {
        var run = new ExamRun(Session());
        var hotspot = run.Items[4];
        run.ToggleRegion(hotspot, "n1");
        run.ToggleRegion(hotspot, "n2");
        Assert.Equal(["n2"], run.ResponseFor(hotspot)!.Regions!);
        run.ToggleFlag(hotspot);
        Assert.True(run.IsFlagged(hotspot));
        Assert.True(run.Dirty);
        var saved = run.Snapshot();
        Assert.False(run.Dirty);
        Assert.Equal(["q5"], saved.Flags);
        run.ToggleFlag(hotspot);
        Assert.Equal(0, run.CountMarked);
    }

    [Fact]
    public void Leaving_a_case_study_under_section_lock_closes_it()
    {
        var run = new ExamRun(Session(sectionLock: true));
        Assert.True(run.GoTo(2));
        Assert.Null(run.SectionLeftBy(3));
        Assert.Equal("cs", run.SectionLeftBy(4));
        Assert.True(run.GoTo(4));
        Assert.True(run.IsClosed("cs"));
        Assert.False(run.CanVisit(3));
        Assert.False(run.GoTo(2));
        Assert.Equal(1, run.PreviousIndex());

        var open = new ExamRun(Session());
        open.GoTo(2);
        open.GoTo(4);
        Assert.True(open.CanVisit(2));
    }

    [Fact]
    public void Resume_clamps_the_saved_position_and_skips_closed_sections()
    {
        Assert.Equal(4, new ExamRun(Session(progress: new Progress { Current = 12 })).Index);
        var closed = new ExamRun(Session(true, new Progress { Current = 3, ClosedSections = ["cs"] }));
        Assert.Equal(0, closed.Index);
        Assert.False(closed.Dirty);
    }

    [Fact]
    public void Review_passes_walk_only_the_filtered_items()
    {
        var run = new ExamRun(Session());
        Assert.False(run.StartReview(ReviewFilter.Marked));
        Assert.False(run.InReviewPass);
        run.ToggleOption(run.Items[0], "A");
        run.ToggleFlag(run.Items[1]);
        run.ToggleFlag(run.Items[4]);
        Assert.True(run.StartReview(ReviewFilter.Marked));
        Assert.Equal(1, run.Index);
        Assert.Equal(4, run.NextIndex());
        run.GoTo(4);
        Assert.Null(run.NextIndex());
        Assert.Equal(1, run.PreviousIndex());
        run.EndReview();
        Assert.True(run.StartReview(ReviewFilter.Incomplete));
        Assert.Equal(1, run.Index);
    }

    [Fact]
    public void The_clock_runs_on_server_time_and_stops_at_zero()
    {
        var start = new DateTime(2026, 12, 24, 10, 0, 0, DateTimeKind.Utc);
        var session = Session();
        session.StartedUtc = start;
        session.DeadlineUtc = start.AddMinutes(30);
        var run = new ExamRun(session, TimeSpan.FromMinutes(5));
        Assert.Equal(TimeSpan.FromMinutes(15), run.Remaining(start.AddMinutes(10)));
        Assert.Equal(TimeSpan.FromMinutes(15), run.Elapsed(start.AddMinutes(10)));
        Assert.False(run.TimeIsUp(start.AddMinutes(24)));
        Assert.Equal(TimeSpan.Zero, run.Remaining(start.AddMinutes(26)));
        Assert.True(run.TimeIsUp(start.AddMinutes(26)));
        session.DeadlineUtc = null;
        Assert.Null(run.Remaining(start));
        Assert.False(run.TimeIsUp(start.AddDays(1)));
    }
}
