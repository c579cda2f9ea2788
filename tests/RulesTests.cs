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
        Assert.Equal(
            [new TextRun("a ", RunStyle.Plain), new TextRun("b", RunStyle.Bold), new TextRun(" ", RunStyle.Plain),
             new TextRun("c**d", RunStyle.Code), new TextRun(" 2 * 3 **x", RunStyle.Plain)],
            RichText.Runs("a **b** `c**d` 2 * 3 **x"));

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
        server.FreshPc();
    }

    [Fact]
    public async Task Failures_carry_offline_or_the_server_code()
    {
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
