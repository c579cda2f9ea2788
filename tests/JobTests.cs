using System.Reflection;
using SelroNix.Ui;
using SyteNor.Api;
using SyteNor.Core;
using SyteNor.UI;
using SyteNor.UI.Exam;
using Xunit;
using static SyteNor.Tests.Gui;

namespace SyteNor.Tests;

/// <summary>One test a job, through the main window and the exam window against the server stand-in.</summary>
[Collection("server")]
public sealed class JobTests : IDisposable
{
    private readonly ServerFixture _server;

    public JobTests(ServerFixture server)
    {
        _server = server;
        server.FreshPc();
        ExamForm.AskOverride = _ => true;
        ExamForm.TellOverride = _ => { };
    }

    public void Dispose() => ExamForm.AskOverride = null;

    private MainForm Open(LearnClient? client = null)
    {
        var main = new MainForm(client ?? new LearnClient(_server.Url));
        main.Show();
        return main;
    }

    private static T Page<T>(MainForm main) where T : Control => Find<T>(main, p => p.Visible);

    private static async Task<T> Showing<T>(MainForm main) where T : Control
    {
        await Until(() => Has<T>(main, p => p.Visible), typeof(T).Name);
        return Page<T>(main);
    }

    private static void Nav(MainForm main, string text) => Find<NavItem>(main, n => n.Text == text).PerformClick();

    private static async Task SignIn(SignInPage page, string email, string password = ServerFixture.Password)
    {
        var boxes = All(page).OfType<TextBox>().ToList();
        boxes[0].Text = email;
        boxes[1].Text = password;
        Button(page, "Sign in").PerformClick();
        await Task.Delay(50);
    }

    private static async Task<ExamForm> StartFromExams(MainForm main, string button)
    {
        var exams = await Showing<ExamsPage>(main);
        await Until(() => Has<Button>(exams, b => b.Text == button), button);
        var start = Button(exams, button);
        Later(main, start.PerformClick);
        return await Window<ExamForm>();
    }

    private static async Task Intro(ExamForm form, string start)
    {
        Button(form, "Next").PerformClick();
        Button(form, "Next").PerformClick();
        Button(form, start).PerformClick();
        await Until(() => form.Run is not null, "the session");
    }

    private static void Answer(ExamForm form, char letter) => Find<ItemPanel>(form).HandleLetter(letter);

    /// <summary>A left click on an option's text, through the window messages a mouse sends.</summary>
    private static void ClickText(ExamForm form, string option)
    {
        var text = Find<ReadOnlyText>(Find<OptionRow>(form, r => r.Option.Id == option));
        var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!;
        foreach (var (message, buttons) in new[] { (0x201, 1), (0x202, 0) })
            wndProc.Invoke(text, [Message.Create(text.Handle, message, (IntPtr)buttons, (IntPtr)((8 << 16) | 8))]);
    }

    [Fact]
    public void Start_shows_sign_in_and_then_exams_once_the_session_is_kept() => Run(async () =>
    {
        var main = Open();
        await SignIn(await Showing<SignInPage>(main), "ana@example.com");
        await Showing<ExamsPage>(main);
        main.Dispose();

        var again = Open();
        await Showing<ExamsPage>(again);
        Assert.False(Find<SignInPage>(again).Visible);
    });

    [Fact]
    public void Sign_in_asks_for_the_two_step_code() => Run(async () =>
    {
        var main = Open();
        var page = await Showing<SignInPage>(main);
        await SignIn(page, "ben@example.com");
        var code = All(page).OfType<TextBox>().ElementAt(2);
        await Until(() => code.Visible, "the code field");
        code.Text = "246810";
        Button(page, "Sign in").PerformClick();
        await Showing<ExamsPage>(main);
    });

    [Fact]
    public void Sign_in_at_the_device_limit_signs_the_chosen_PC_out() => Run(async () =>
    {
        var main = Open();
        await SignIn(await Showing<SignInPage>(main), "dee@example.com");
        var dialog = await Window<FormDialog>();
        Assert.Contains("OFFICE-PC", Find<ComboBox>(dialog).Text);
        Button(dialog, "Sign that PC out").PerformClick();
        await Showing<ExamsPage>(main);
        var client = new LearnClient(_server.Url);
        var devices = (await client.AccountAsync()).Devices.Select(d => d.Name).ToList();
        Assert.Equal(["HOME-LAPTOP", Environment.MachineName], devices);
    });

    [Fact]
    public void Sign_in_errors_show_in_the_info_bar() => Run(async () =>
    {
        var main = Open();
        var page = await Showing<SignInPage>(main);
        var info = Find<InfoBar>(page);
        await SignIn(page, "ana@example.com", "wrong");
        await Until(() => info.Visible, "the error");
        Assert.Equal(InfoKind.Error, info.Kind);

        await SignIn(page, "cai@example.com");
        await Until(() => info.Visible && info.Message.Contains("send the link again"), "the unconfirmed hint");
        Assert.Equal(InfoKind.Warning, info.Kind);
        Assert.True(Find<SignInPage>(main).Visible);
    });

    [Fact]
    public void Exams_without_a_pass_offer_only_the_free_sample() => Run(async () =>
    {
        var main = Open(await _server.SignedIn("ana@example.com"));
        var exams = await Showing<ExamsPage>(main);
        await Until(() => Has<Button>(exams, b => b.Text == "Free sample (3)"), "the exam card");
        Assert.False(Button(exams, "Start exam").Enabled);
        Assert.False(Button(exams, "Practice").Enabled);
        Assert.True(Button(exams, "Free sample (3)").Enabled);
    });

    [Fact]
    public void A_timed_exam_runs_from_the_intro_to_the_score_report() => Run(async () =>
    {
        var main = Open(await _server.SignedIn("pat@example.com"));
        var form = await StartFromExams(main, "Start exam");
        Assert.False(main.Visible);
        await Intro(form, "I agree - start the exam");
        Assert.NotNull(form.Run!.Session.DeadlineUtc);
        Answer(form, 'B');
        form.Close();
        Assert.True(form.Visible);

        Button(form, "End Exam").PerformClick();
        await Until(() => form.Report is not null, "the score report");
        Assert.Equal(1, form.Report!.Correct);
        Assert.True(Has<ScoreReportView>(form, v => v.Visible));
        Later(form, Button(form, "Save score report").PerformClick);
        var save = await Window<Form>(f => f != form && f != main);
        var file = Path.Combine(Path.GetTempPath(), $"report-{Guid.NewGuid():N}.html");
        Find<ComboBox>(save, c => c.Text.EndsWith(".html")).Text = file;
        Button(save, "Save").PerformClick();
        await Until(() => File.Exists(file), "the saved report");
        Assert.Contains("1 of 10 correct", File.ReadAllText(file));
        Button(form, "Close").PerformClick();
        await Until(() => main.Visible, "the main window");
        var rows = await new LearnClient(_server.Url).ResultsAsync();
        Assert.Equal("exam", rows[0].Mode);
    });

    [Fact]
    public void Practice_checks_an_answer_and_locks_it() => Run(async () =>
    {
        var main = Open(await _server.SignedIn("pat@example.com"));
        var form = StartFromExams(main, "Practice");
        var dialog = await Window<FormDialog>();
        Button(dialog, "Start").PerformClick();
        var exam = await form;
        await Intro(exam, "I agree - start");
        Assert.True(exam.Run!.IsPractice);
        Answer(exam, 'B');
        Button(exam, "✔  Check answer").PerformClick();
        var item = exam.Run.Current;
        await Until(() => exam.Run.CheckResult(item) is not null, "the check");
        Assert.True(exam.Run.IsLocked(item));
        Assert.False(Button(exam, "✔  Check answer").Enabled);
        var key = exam.Run.CheckResult(item)!.Key!.Options!.Single();
        Assert.Equal(ExamColors.CorrectTint, Find<OptionRow>(exam, r => r.Option.Id == key).BackColor);
    });

    [Fact]
    public void A_free_sample_runs_without_a_pass_to_its_report() => Run(async () =>
    {
        var main = Open(await _server.SignedIn("ana@example.com"));
        var form = await StartFromExams(main, "Free sample (3)");
        await Intro(form, "I agree - start");
        Assert.Equal(3, form.Run!.Items.Count);
        Answer(form, 'B');
        Button(form, "Next  ▶").PerformClick();
        ClickText(form, "A");
        Assert.Equal(["A"], form.Run.ResponseFor(form.Run.Current)!.Options!);
        Button(form, "End practice").PerformClick();
        await Until(() => form.Report is not null, "the score report");
        Assert.True(form.Report!.Sample);
        Assert.Equal(3, form.Report.Total);
    });

    [Fact]
    public void Resume_brings_back_the_saved_answers() => Run(async () =>
    {
        var client = await _server.SignedIn("ana@example.com");
        var session = await client.StartAsync(new StartRequest { Exam = "NET-110", Mode = "practice", Sample = true });
        var saved = new ExamRun(session);
        saved.ToggleOption(saved.Current, "C");
        saved.ToggleFlag(saved.Current);
        saved.GoTo(1);
        await client.SaveProgressAsync(session.Id, saved.Snapshot());

        var main = Open(client);
        var form = await StartFromExams(main, "Resume");
        await Until(() => form.Run is not null, "the session");
        Assert.Equal(1, form.Run!.Index);
        Assert.Equal(["C"], form.Run.ResponseFor(form.Run.Items[0])!.Options!);
        Assert.True(form.Run.IsFlagged(form.Run.Items[0]));
    });

    [Fact]
    public void History_opens_a_finished_session_report() => Run(async () =>
    {
        var client = await _server.SignedIn("ben@example.com", "246810");
        foreach (var answer in new[] { "C", "B" })
        {
            var session = await client.StartAsync(new StartRequest { Exam = "NET-110", Mode = "practice", Sample = true });
            var run = new ExamRun(session);
            run.ToggleOption(run.Current, answer);
            await client.FinishAsync(session.Id, run.Snapshot());
        }

        var main = Open(client);
        Nav(main, "History");
        var history = await Showing<HistoryPage>(main);
        var grid = Find<DataGridView>(history);
        await Until(() => grid.Rows.Count > 0, "the results");
        Assert.Equal("Free sample", grid.Rows[0].Cells[2].Value);
        // Sorted by score, lowest first, the grid's first row is the older attempt, with none right.
        grid.Sort(grid.Columns[3], System.ComponentModel.ListSortDirection.Ascending);
        var open = typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Later(main, () => open.Invoke(grid, [new DataGridViewCellEventArgs(0, 0)]));
        var report = await Window<ReportWindow>();
        Assert.Contains("Networking", report.Text);
        Assert.True(Has<ScoreReportView>(report, v => v.Visible));
        Assert.True(Has<Label>(report, l => l.Text.EndsWith("0 of 3 correct (0%)")));
        Assert.False(Has<Button>(report, b => b.Text == "Score report" && b.Visible));
    });

    [Fact]
    public void The_account_page_shows_the_account_and_signs_out() => Run(async () =>
    {
        var client = await _server.SignedIn("ana@example.com");
        var main = Open(client);
        await Showing<ExamsPage>(main);
        Nav(main, "Account");
        var account = await Showing<AccountPage>(main);
        await Until(() => Has<Label>(account, l => l.Text.Contains(" (this PC)")), "the devices");
        Assert.True(Has<Label>(account, l => l.Text == "ana@example.com"));

        Button(account, "Sign out").PerformClick();
        var signIn = await Showing<SignInPage>(main);
        Assert.False(client.HasSession);
        Assert.Contains("signed out", Find<InfoBar>(signIn).Message);
    });

    [Fact]
    public void The_full_screen_setting_is_kept_for_the_next_exam() => Run(async () =>
    {
        var main = Open(await _server.SignedIn("ana@example.com"));
        Nav(main, "Settings");
        await Until(() => Has<ToggleSwitch>(main, t => t.Visible), "the settings page");
        var toggle = Find<ToggleSwitch>(main);
        Assert.True(toggle.Checked);
        toggle.Checked = false;
        main.Dispose();

        var again = Open();
        var form = await StartFromExams(again, "Free sample (3)");
        Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        Assert.Equal(FormWindowState.Normal, form.WindowState);
    });
}
