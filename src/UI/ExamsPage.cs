/*
 * Shows the exam catalogue with unfinished sessions, runs new or resumed sessions, lists finished
 * attempts and shows one attempt's report. ExamsPage loads exams and open sessions each time it
 * becomes visible and rebuilds its cards. Its buttons start a session through ExamUi, or resume
 * one with ExamForm, while the main window is hidden, then raise SessionEnded. HistoryPage fills a
 * grid from the results list, and opening a row fetches the full report into a ReportWindow. That
 * window swaps between the score report and the answer review in one panel, and API errors on both
 * pages show in an InfoBar, except "signed_out", which is dropped silently.
 */
using SyteNor.Api;
using SyteNor.Core;
using SelroNix.Ui;
using SyteNor.UI.Exam;

namespace SyteNor.UI;

/// <summary>The exams list: timed exams, practice with chosen domains, free samples, and
/// unfinished sessions to carry on.</summary>
internal sealed class ExamsPage : PageView
{
    private readonly LearnClient _client;
    private readonly Func<AppSettings> _settings;
    private readonly InfoBar _info = new() { Visible = false };
    private readonly TableLayoutPanel _list = new() { AutoSize = true, ColumnCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty };
    /// <summary>
    /// Stops overlapping loads when VisibleChanged fires again before a load finishes; it is
    /// cleared in the finally block.
    /// </summary>
    private bool _loading;

    public ExamsPage(LearnClient client, Func<AppSettings> settings)
        : base("Exams", "Timed exams scored out of 1000, practice by domain with every answer explained, and a free sample of each exam.")
    {
        _client = client;
        _settings = settings;
        _list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Add(_info);
        Add(_list);
        // Fire-and-forget reload on every show; LoadAsync handles its own LearnApiException, so
        // the discarded task does not surface those errors.
        VisibleChanged += (_, _) => { if (Visible) _ = LoadAsync(); };
    }

    /// <summary>Raised when an exam or practice session has ended.</summary>
    public event Action? SessionEnded;

    public async Task LoadAsync()
    {
        // Without a session there is nothing to fetch, and the list keeps whatever it showed
        // before.
        if (_loading || !_client.HasSession) return;
        _loading = true;
        try
        {
            // Both requests start before either is awaited, so they run at the same time and the
            // wait is the longer of the two rather than their sum.
            var examsTask = _client.ExamsAsync();
            var openTask = _client.OpenSessionsAsync();
            var exams = await examsTask;
            var open = await openTask;
            // A successful load hides any error left over from an earlier attempt.
            _info.Visible = false;
            Rebuild(exams, open);
        }
        catch (LearnApiException exception) when (exception.Code != "signed_out")
        {
            // Offline failures show as a warning and every other code as an error; "signed_out"
            // falls to the next catch and leaves the bar unchanged.
            _info.Kind = exception.Offline ? InfoKind.Warning : InfoKind.Error;
            _info.Message = exception.Message;
            _info.Visible = true;
        }
        catch (LearnApiException)
        {
        }
        finally { _loading = false; }
    }

    private void Rebuild(List<ExamInfo> exams, List<OpenSession> open)
    {
        _list.SuspendLayout();
        // The controls are copied with ToList because removing them while enumerating the live
        // collection would change it under the loop; removal does not dispose a control, so each
        // card is disposed here.
        foreach (var control in _list.Controls.Cast<Control>().ToList())
        {
            _list.Controls.Remove(control);
            control.Dispose();
        }

        foreach (var session in open)
        {
            // The remaining minutes are truncated and clamped at zero, so a deadline 12.6 minutes
            // away shows 12 and a passed deadline shows 0; a session without a deadline gets no
            // clock text.
            var clock = session.DeadlineUtc is { } deadline
                ? $" - {Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMinutes)} minutes left on the clock"
                : "";
            // The label checks Sample first, so a sample reads "free sample" whatever its mode,
            // and any mode other than "exam" reads as practice.
            var card = new SettingCard(Ui.ResumeGlyph,
                "Carry on: " + session.ExamName + (session.Sample ? " free sample" : session.Mode == "exam" ? " exam" : " practice"),
                $"Started {Ui.DateTimeText(session.StartedUtc)}, {session.Items} questions{clock}.");
            var resume = Button("Resume", Ui.PlayGlyph, FluentButtonKind.Accent);
            // Each iteration has its own session variable, so each Resume button resumes its own
            // session id.
            resume.Click += async (_, _) => await ResumeAsync(session.Id);
            card.AddBody(Row(resume));
            AddCard(card);
        }

        // Open sessions are still listed above this card when the exam list is empty.
        if (exams.Count == 0)
        {
            AddCard(new SettingCard(Ui.ExamGlyph, "No exams yet", "New exams are on the way."));
        }

        foreach (var exam in exams)
        {
            AddCard(ExamCard(exam));
        }

        _list.ResumeLayout();
    }

    private Control ExamCard(ExamInfo exam)
    {
        // PassUntilUtc is read with ! only when HasPass is true, which relies on the two being set
        // together.
        var pass = exam.HasPass
            ? "Your pass runs until " + Ui.DateTimeText(exam.PassUntilUtc!.Value) + "."
            : "No pass for this exam yet - try the free sample, or buy a pass.";
        var card = new SettingCard(Ui.ExamGlyph, exam.Name,
            $"{exam.Vendor} · {exam.ItemCount} questions in {exam.Minutes} minutes · pass mark {exam.PassScaled}/1000 · {exam.BankSize} questions in the bank.\n{pass}");

        var examButton = Button("Start exam", Ui.PlayGlyph, FluentButtonKind.Accent);
        // Timed exams and practice need a pass, while the free sample only needs SampleCount above
        // zero.
        examButton.Enabled = exam.HasPass;
        examButton.Click += (_, _) => StartNew(exam, new StartRequest { Exam = exam.Code, Mode = "exam" }, "Exam");

        var practice = Button("Practice", Ui.PracticeGlyph);
        practice.Enabled = exam.HasPass;
        practice.Click += (_, _) => Practice(exam);

        var sample = Button($"Free sample ({exam.SampleCount})");
        sample.Visible = exam.SampleCount > 0;
        sample.Click += (_, _) => StartNew(exam,
            new StartRequest { Exam = exam.Code, Mode = "practice", Sample = true }, "Free sample");

        // The label quotes Price30 and the link asks for 30 days; the exam code is escaped so it
        // stays a single query value.
        var buy = Button(exam.HasPass ? "Add days" : "Buy a pass · from " + Ui.Rand(exam.Price30), Fluent.Glyph.Cart);
        buy.Click += (_, _) => Ui.Open(_client.WebUrl("account?buy=" + Uri.EscapeDataString(exam.Code) + "&days=30"));

        card.AddBody(Row(examButton, practice, sample, buy));
        if (!string.IsNullOrWhiteSpace(exam.Description))
        {
            card.AddBody(Caption(exam.Description, new Padding(0, 8, 0, 0), 760));
        }

        return card;
    }

    /// <summary>Asks for the domains and question count, then starts a practice session.</summary>
    private void Practice(ExamInfo exam)
    {
        using var dialog = new FormDialog("Practice - " + exam.Name, FindForm()?.Icon, "Start",
            "Choose the domains and how many questions. Check answer shows the right answer and the explanation as you go.");
        // Checkboxes are created in the order of exam.Domains, and the selection step below
        // matches them back by index.
        var checks = exam.Domains.Select(d => dialog.AddCheck($"{d.Number}. {d.Name}", true)).ToList();
        // The upper bound is at least 1, so an exam reporting 0 items still gives a valid range of
        // 1 to 1; an exam of 65 items allows 1 to 65, starting at 20.
        var count = dialog.AddNumber("Questions", 20, 1, Math.Max(1, exam.ItemCount));
        var timed = dialog.AddCheck("Against the clock (at the exam's pace)");
        var caseStudies = dialog.AddCheck("Include case studies");
        // The check returns null when at least one domain is ticked, otherwise the message to
        // show.
        dialog.Check = () => checks.Any(c => c.Checked) ? null : "Choose at least one domain.";
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The indexed Where pairs each domain with its checkbox.
        var selected = exam.Domains.Where((_, i) => checks[i].Checked).Select(d => d.Number).ToList();
        // When every domain is ticked, Domains is sent as null rather than the full list; with
        // four domains all ticked, null is sent instead of 1, 2, 3, 4.
        StartNew(exam, new StartRequest
        {
            Exam = exam.Code, Mode = "practice", Count = (int)count.Value,
            Timed = timed.Checked, IncludeCaseStudies = caseStudies.Checked,
            Domains = selected.Count == exam.Domains.Count ? null : selected,
        }, "Practice");
    }

    /// <summary>Runs one session to its end, then raises <see cref="SessionEnded"/>.</summary>
    private void StartNew(ExamInfo exam, StartRequest request, string modeTitle)
    {
        // Settings are read at start time through the delegate, so a change to the full-screen
        // option applies to the next session.
        var fullScreen = _settings().FullScreenExam;
        using var runner = new ExamUi(_client, exam, request, modeTitle, fullScreen);
        // Run blocks until the exam form closes, so SessionEnded fires only after the session
        // window is gone.
        runner.Run(FindForm());
        SessionEnded?.Invoke();
    }

    /// <summary>
    /// The session is fetched before the main window is hidden, so a failed fetch leaves the main
    /// window on screen with the error shown.
    /// </summary>
    private async Task ResumeAsync(string id)
    {
        try
        {
            var session = await _client.SessionAsync(id);
            using var form = new ExamForm(_client, session, _settings().FullScreenExam);
            FindForm()?.Hide();
            form.ShowDialog();
            FindForm()?.Show();
        }
        catch (LearnApiException exception)
        {
            _info.Kind = InfoKind.Error;
            _info.Message = exception.Message;
            _info.Visible = true;
        }

        // Raised after a failed resume as well as a finished one.
        SessionEnded?.Invoke();
    }

    private void AddCard(Control c)
    {
        // Top docking inside the single-column table stacks the cards full width, 10 pixels apart.
        c.Dock = DockStyle.Top;
        c.Margin = new Padding(0, 0, 0, 10);
        _list.Controls.Add(c);
    }

    /// <summary>One run of an exam form; brings the main window back when the form
    /// closes, whichever way it closed.</summary>
    private sealed class ExamUi : IDisposable
    {
        private readonly ExamForm _form;

        public ExamUi(LearnClient client, ExamInfo exam, StartRequest request, string modeTitle, bool fullScreen)
        {
            // The start call is passed as a delegate, so no session is requested until ExamForm
            // invokes it.
            _form = new ExamForm(client, exam, () => client.StartAsync(request), fullScreen, modeTitle);
        }

        public void Run(Form? main)
        {
            main?.Hide();
            // The finally block shows and activates the main window again even if the dialog
            // throws.
            try { _form.ShowDialog(); }
            finally
            {
                main?.Show();
                main?.Activate();
            }
        }

        public void Dispose() => _form.Dispose();
    }
}

/// <summary>Past attempts, each openable with its full score report and answer review.</summary>
internal sealed class HistoryPage : PageView
{
    private readonly LearnClient _client;
    private readonly DataGridView _grid = new() { Height = 460 };
    private readonly InfoBar _info = new() { Visible = false };

    public HistoryPage(LearnClient client) : base("History", "Your finished exams and practice sessions. Double-click one for its score report and every answer with its explanation.")
    {
        _client = client;
        StyleGrid(_grid);
        _grid.Columns.Add("when", "When");
        _grid.Columns.Add("exam", "Exam");
        _grid.Columns.Add("mode", "Mode");
        _grid.Columns.Add("score", "Score");
        _grid.Columns.Add("result", "Result");
        _grid.Columns.Add("time", "Time");
        _grid.Columns[0].Width = 150;
        _grid.Columns[1].FillWeight = 160;
        _grid.Columns[2].Width = 120;
        _grid.Columns[3].Width = 130;
        _grid.Columns[4].Width = 80;
        _grid.Columns[5].Width = 80;
        // A RowIndex of -1 is the header row, which has no result behind it.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0) await OpenAsync((ResultRow)_grid.Rows[e.RowIndex].Tag); };
        _grid.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _grid.CurrentRow is { } row)
            {
                // Marking the key handled keeps Enter from moving the selection to the next row.
                e.Handled = true;
                await OpenAsync((ResultRow)row.Tag);
            }
        };

        var card = new CardPanel { Padding = new Padding(10), Height = 480 };
        _grid.Dock = DockStyle.Fill;
        card.Controls.Add(_grid);
        Add(_info);
        Add(card);
        Fluent.EmptyHint(_grid, "Nothing finished yet. Every exam and practice session you finish is listed here.");

        VisibleChanged += (_, _) => { if (Visible) _ = LoadAsync(); };
    }

    public async Task LoadAsync()
    {
        if (!_client.HasSession) return;
        try
        {
            // The results are fetched before the grid is cleared and refilled; each grid row's Tag
            // holds its result, so a sorted grid still opens the row that was picked.
            var rows = await _client.ResultsAsync();
            _grid.Rows.Clear();
            foreach (var row in rows)
            {
                // A null Passed counts as Fail, and time is whole minutes by integer division, so
                // 150 seconds shows "2 min"; a null SecondsUsed leaves the cell empty.
                _grid.Rows[_grid.Rows.Add(Ui.DateTimeText(row.StartedUtc), row.ExamName,
                               row.Sample ? "Free sample" : row.Mode == "exam" ? "Exam" : "Practice",
                               $"{row.Scaled}/1000 ({row.Correct}/{row.Total})",
                               row.Passed == true ? "Pass" : "Fail",
                               row.SecondsUsed is { } s ? $"{s / 60} min" : "")].Tag = row;
            }

            _info.Visible = false;
        }
        catch (LearnApiException exception) when (exception.Code != "signed_out")
        {
            // History errors all show as warnings, unlike the exams page, which splits offline
            // failures from other errors.
            _info.Kind = InfoKind.Warning;
            _info.Message = exception.Message;
            _info.Visible = true;
        }
        catch (LearnApiException) { }
    }

    private async Task OpenAsync(ResultRow row)
    {
        try
        {
            var report = await _client.ResultAsync(row.Id);
            using var window = new ReportWindow(report);
            window.ShowDialog(FindForm());
        }
        catch (LearnApiException exception)
        {
            _info.Kind = InfoKind.Error;
            _info.Message = exception.Message;
            _info.Visible = true;
        }
    }

    /// <summary>
    /// Shared, static styling for read-only grids with single, full-row selection and no add,
    /// delete or row resizing.
    /// </summary>
    internal static void StyleGrid(DataGridView grid)
    {
        grid.BorderStyle = BorderStyle.None;
        grid.BackgroundColor = Fluent.Card;
        grid.GridColor = Fluent.CardStroke;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        grid.EnableHeadersVisualStyles = false;
        grid.RowHeadersVisible = false;
        grid.AllowUserToAddRows = grid.AllowUserToDeleteRows = grid.AllowUserToResizeRows = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.ReadOnly = true;
        grid.MultiSelect = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        grid.ColumnHeadersHeight = 34;
        grid.RowTemplate.Height = 32;
        grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Fluent.Card, ForeColor = Fluent.TextSecondary,
            SelectionBackColor = Fluent.Card, SelectionForeColor = Fluent.TextSecondary,
            Font = Fluent.Body(9F),
        };
        grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Fluent.Card, ForeColor = Fluent.TextPrimary,
            SelectionBackColor = Fluent.Selection, SelectionForeColor = Fluent.SelectionText,
            Font = Fluent.Body(9.5F),
        };
    }
}

/// <summary>A past attempt's score report, answer review and save-as-HTML.</summary>
internal sealed class ReportWindow : Form
{
    public ReportWindow(ScoreReport report)
    {
        Text = "Score report - " + report.ExamName;
        Size = new Size(1280, 860);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = ExamColors.Page;
        Font = ExamColors.Body(10F);
        ShowInTaskbar = false;
        // The icon comes from the running executable; any failure is ignored and the form keeps
        // its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }

        var body = new Panel { Dock = DockStyle.Fill };
        // Right-to-left flow puts the first control added, Close, at the right edge.
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, BackColor = ExamColors.Band, Padding = new Padding(14, 11, 14, 11), FlowDirection = FlowDirection.RightToLeft };
        var close = ExamButton.Make("Close", false);
        close.Click += (_, _) => Close();
        var save = ExamButton.Make("Save score report", false);
        save.Click += (_, _) => ScoreReportView.SaveHtml(this, report);
        var review = ExamButton.Make("Review answers", false);
        var summary = ExamButton.Make("Score report", false);
        review.Click += (_, _) => ShowView(new ReviewAnswersView(report));
        summary.Click += (_, _) => ShowView(new ScoreReportView(report));
        bar.Controls.AddRange(new Control[] { close, save, review, summary });

        Controls.Add(body);
        // Body is added before the bar so the bar is docked first and claims the bottom strip, and
        // the Fill panel takes what is left.
        Controls.Add(bar);
        // The local function can be called before its declaration below; the report view is the
        // starting content.
        ShowView(new ScoreReportView(report));

        // Replaces the panel's content, disposing the old view, then shows only the button for the
        // view that is not on screen.
        void ShowView(Control c)
        {
            foreach (var old in body.Controls.Cast<Control>().ToList())
            {
                body.Controls.Remove(old);
                old.Dispose();
            }

            body.Controls.Add(c);
            review.Visible = c is ScoreReportView;
            // Read from the view, not review.Visible, which stays false until the window is shown.
            summary.Visible = c is not ScoreReportView;
        }

        CaptureGuard.Protect(this);
    }
}
