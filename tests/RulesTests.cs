/*
 * Checks the rich-text parser, the learn client and two exam views against expected results.
 * RichText turns ** and backtick markers and dash bullets into runs, blocks, plain text and RTF.
 * The client tests share one ServerFixture through the "server" collection, covering error
 * reporting and session loss. The GUI tests run inside Gui.Run and use Gui.Until to wait for
 * layout before they measure.
 */
using System.Net;
using SyteNor.Api;
using SyteNor.Core;
using SyteNor.UI.Exam;
using Xunit;

namespace SyteNor.Tests;

public class RichTextTests
{
    [Fact]
    public void Markers_open_only_when_closed_and_bullets_end_paragraphs()
    {
        // An unclosed ** stays literal text, and markers inside a backtick span are not parsed, so
        // c**d stays one code run.
        Assert.Equal(
            [new TextRun("a ", RunStyle.Plain), new TextRun("b", RunStyle.Bold), new TextRun(" ", RunStyle.Plain),
             new TextRun("c**d", RunStyle.Code), new TextRun(" 2 * 3 **x", RunStyle.Plain)],
            RichText.Runs("a **b** `c**d` 2 * 3 **x"));

        // Single newlines join lines into one paragraph and blank lines separate paragraphs; "-x"
        // has no space after the dash, so it is not a bullet, yet it still starts its own block
        // after the bullet.
        var blocks = RichText.Parse("one\ntwo\n\n\n-   **three**\n-x");
        Assert.Equal([false, true, false], blocks.Select(b => b.Bullet));
        Assert.Equal("one two\n\n• three\n\n-x", RichText.Plain("one\ntwo\n\n\n-   **three**\n-x"));
    }

    [Fact]
    public void Rtf_escapes_braces_backslashes_and_non_ascii()
    {
        var rtf = RichText.ToRtf("{a}\\ é **b**", "Segoe UI", 10.5f, Color.Black, Color.White, Color.Red);
        Assert.Contains(@"\{a\}\\ \u233? \b b\b0 ", rtf);
        Assert.Contains(@"\fs21 ", rtf);
    }
}

[Collection("server")]
public class LearnClientTests
{
    private readonly ServerFixture _server;

    public LearnClientTests(ServerFixture server)
    {
        _server = server;
        // xUnit creates a new instance for each test, so the shared server is reset before every
        // test.
        server.FreshPc();
    }

    [Fact]
    public async Task Failures_carry_offline_or_the_server_code()
    {
        // Nothing listens on port 1, so the connection fails and the exception reports Offline
        // instead of a server code.
        var offline = await Assert.ThrowsAsync<LearnApiException>(() => new LearnClient("http://127.0.0.1:1").ExamsAsync());
        Assert.True(offline.Offline);

        var wrong = await Assert.ThrowsAsync<LearnApiException>(() => new LearnClient(_server.Url).SignInAsync("ana@example.com", "nope", null, null));
        Assert.Equal(("bad_password", HttpStatusCode.Unauthorized, false), (wrong.Code, wrong.Status, wrong.Offline));
    }

    [Fact]
    public async Task A_signed_out_answer_forgets_the_session_and_says_so()
    {
        var client = await _server.SignedIn("ana@example.com");
        var signedOut = 0;
        client.SignedOut += () => signedOut++;
        // Sign-out goes through a separate client, so the first client only learns of it from the
        // answer to its next request.
        await new LearnClient(_server.Url).SignOutAsync();

        var failure = await Assert.ThrowsAsync<LearnApiException>(() => client.ExamsAsync());
        Assert.Equal("signed_out", failure.Code);
        Assert.Equal(1, signedOut);
        Assert.False(client.HasSession);
    }
}

public class ScoreReportViewTests
{
    [Fact]
    public void The_verdict_follows_passed_and_only_tested_domains_get_bars() => Gui.Run(async () =>
    {
        // Routing has no Total, so it gets no bar and is named in the not-tested line instead.
        static ScoreReportView View(bool passed) => new(new ScoreReport
        {
            Passed = passed, Scaled = passed ? 800 : 300, PassScaled = 700,
            Domains = [new DomainScore { Name = "Cabling", Total = 2, Correct = 1 }, new DomainScore { Name = "Routing" }],
        });

        var pass = View(true);
        Assert.True(Gui.Has<Label>(pass, l => l.Text == "PASS"));
        Assert.Single(Gui.All(pass).OfType<DomainBar>());
        Assert.True(Gui.Has<Label>(pass, l => l.Text == "Not tested in this session: Routing."));
        Assert.True(Gui.Has<Label>(View(false), l => l.Text == "FAIL"));
    });
}

public class ExamControlTests
{
    [Fact]
    public void A_case_study_question_in_the_answer_review_opens_beside_its_scenario() => Gui.Run(async () =>
    {
        var report = new ScoreReport
        {
            Items = [new ExamItem { Id = "q7", CaseStudy = "cs1", Stem = "Which link?", Options = [new Choice { Id = "A", Text = "The uplink" }] }],
            CaseStudies = [new CaseStudy { Id = "cs1", Title = "Branch office", Tabs = [new Exhibit { Title = "Overview", Text = "Two sites." }] }],
        };
        using var form = new Form { Size = new Size(1280, 800) };
        form.Controls.Add(new ReviewAnswersView(report));
        form.Show();
        var split = Gui.Find<SplitContainer>(form);
        // Waits for layout so that the width checked below is the settled one.
        await Gui.Until(() => split.Width > 900, "the layout");
        // The expected splitter position is 42 percent of the width, cast to int; for example, a
        // width of 1264 gives 530.
        Assert.Equal((int)(split.Width * 0.42), split.SplitterDistance);
    });

    [Fact]
    public void A_tile_grows_when_its_text_wraps_where_it_is_painted() => Gui.Run(async () =>
    {
        const string text = "Bring the interface up and check the link lights";
        using var font = ExamColors.Body(10.5f);
        var oneLine = TextRenderer.MeasureText(text, font).Width;
        // Builds a fresh list for each width so one measurement cannot affect the other.
        int Height(int width)
        {
            var list = new TileList("Steps", "", numbered: false);
            list.SetItems([new Choice { Id = "s", Text = text }]);
            list.FitWidth(width);
            return list.Height;
        }
        // Painted 54 px narrower than its list, the text gets 4 px less than one line needs.
        Assert.True(Height(oneLine + 50) > Height(oneLine + 200));
    });
}
