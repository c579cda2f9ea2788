/*
 * Runs one exam or practice session from the introduction pages to the score report. The
 * new-session constructor queues the welcome, tutorial and agreement pages and fetches a session
 * through the start delegate. The resume constructor starts directly with a session it is given.
 * Both reach Begin, which wraps the session in an ExamRun held in _run and starts the clock and
 * autosave timers. Navigation, review, answer checking and ending all act on that run, and _screen
 * records which view owns the body, so the clock, shortcuts and check results act only where they
 * apply. Ending stops both timers, blocks further saves, and retries the server's finish call
 * until it succeeds or the candidate gives up.
 */
using Timer = System.Windows.Forms.Timer;
using SyteNor.Api;
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// <summary>
/// The exam player: introduction screens, the item screens, the review screen,
/// and the score report.
/// </summary>
internal sealed partial class ExamForm : Form
{
    private readonly LearnClient _client;
    /// <summary>
    /// Only the new-session constructor sets _info and _start, and the resume constructor leaves
    /// them null. ShowWelcome and StartAsync dereference them with ! and are reached only from the
    /// new-session path.
    /// </summary>
    private readonly ExamInfo? _info;
    private readonly Func<Task<SessionPayload>>? _start;
    private readonly bool _fullScreen;

    private readonly Panel _top, _bottom, _body;
    private readonly Label _title, _sub, _clock, _clockCaption;
    private readonly FlowLayoutPanel _left, _right;
    private readonly Label _status;
    private readonly Timer _tick, _autosave;
    /// <summary>
    /// Struck-out options are kept per item id for the life of the form, so strike-outs survive
    /// moving away from a question and back. ShowItem creates each set on first visit and hands the
    /// same instance to every new ItemPanel for that item.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _struck = new();
    /// <summary>
    /// The semaphore has capacity one and SaveAsync waits on it with a zero timeout. A save
    /// requested while another is running is skipped rather than queued, which leaves the next
    /// timer tick or navigation to save.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    /// <summary>
    /// BuildNavigation creates these once a run begins. _check exists only for practice runs, so
    /// code that uses it tests for null or guards with the run's mode.
    /// </summary>
    private Button? _end, _flag, _prev, _next, _review, _check;
    private ExamRun? _run;

    // Test seams: set these before showing the form to drive the confirmation steps
    // deterministically. Null uses the real dialog.
    internal static Func<string, bool>? AskOverride;
    internal static Action<string>? TellOverride;
    /// <summary>
    /// Null until Begin creates the run.
    /// </summary>
    internal ExamRun? Run => _run;

    private ScoreReport? _report;
    private bool _clockHidden;
    /// <summary>
    /// EndAsync sets this once past its confirmations and never clears it. It then also stops
    /// SaveAsync and stops UpdateClock from starting a second time-up end.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// Set before every deliberate close: Cancel, a failed start, giving up after a failed finish,
    /// and reaching the report.
    /// </summary>
    private bool _closingAllowed;
    /// <summary>
    /// Each warning fires at most once per form, even if the clock later passes its threshold
    /// again.
    /// </summary>
    private bool _warned15, _warned5;
    private Screen _screen = Screen.Intro;

    /// <summary>
    /// Intro covers the welcome pages and the start-failure page; Finishing covers the wait while
    /// the server scores.
    /// </summary>
    private enum Screen { Intro, Item, Review, Finishing, Report }

    public ExamForm(LearnClient client, ExamInfo info,
        Func<Task<SessionPayload>> start, bool fullScreen, string modeTitle) : this(client, fullScreen)
    {
        _info = info;
        _start = start;
        _title.Text = info.Name + " - " + modeTitle;
        _sub.Text = "Candidate: " + client.Email;
        // The welcome waits for Shown, so ShowIntroPage reads _body.ClientSize after the window
        // has its real size.
        Shown += (_, _) => ShowWelcome(modeTitle);
    }

    /// <summary>Used by an exam that's already running: an unfinished one brought back.</summary>
    public ExamForm(LearnClient client, SessionPayload session, bool fullScreen)
        : this(client, fullScreen)
    {
        // A resumed session skips the introduction entirely.
        Shown += (_, _) => Begin(session);
    }

    /// <summary>
    /// Builds the window chrome shared by both public constructors: the header band, footer band,
    /// body, clock and timers.
    /// </summary>
    private ExamForm(LearnClient client, bool fullScreen)
    {
        _client = client;
        _fullScreen = fullScreen;

        Text = "SelroNix Learn - exam";
        Font = ExamColors.Body(10);
        BackColor = ExamColors.Page;
        KeyPreview = true;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1000, 680);
        Size = new Size(1360, 880);
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath);
        }
        catch
        {
            // Optional - the app runs happily without an icon.
        }

        // Full screen is a borderless, maximised window.
        if (fullScreen)
        {
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }

        _top = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = ExamColors.Band,
            Padding = new Padding(20, 10, 20, 8) };
        _bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = ExamColors.Band,
            Padding = new Padding(16, 12, 16, 12) };
        _body = new Panel { Dock = DockStyle.Fill, BackColor = ExamColors.Page };

        _title = new Label { AutoSize = true, ForeColor = Color.White,
            Font = ExamColors.Body(13, FontStyle.Bold), Location = new Point(20, 10) };
        _sub = new Label { AutoSize = true, ForeColor = ExamColors.BandSubtle,
            Font = ExamColors.Body(10.5f), Location = new Point(20, 42) };

        _clock = new Label { AutoSize = true, ForeColor = Color.White,
            Font = ExamColors.Body(13, FontStyle.Bold), Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _clockCaption = new Label { AutoSize = true, ForeColor = ExamColors.BandSubtle,
            Font = ExamColors.Body(9.5f), Anchor = AnchorStyles.Top | AnchorStyles.Right };

        _left = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, BackColor = ExamColors.Band,
            WrapContents = false };
        _right = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, BackColor = ExamColors.Band,
            WrapContents = false, FlowDirection = FlowDirection.LeftToRight };
        _status = new Label { AutoSize = true, ForeColor = ExamColors.BandSubtle,
            Font = ExamColors.Body(9.5f), Margin = new Padding(12, 11, 0, 0) };

        // A 500 ms tick keeps the seconds display at most half a second behind.
        _tick = new Timer { Interval = 500 };
        // Every 30 seconds; SaveAsync returns at once when nothing is dirty.
        _autosave = new Timer { Interval = 30_000 };

        _top.Controls.Add(_title);
        _top.Controls.Add(_sub);
        _top.Controls.Add(_clock);
        _top.Controls.Add(_clockCaption);
        // The clock labels auto-size, so their width changes with the text and they are
        // repositioned on every resize and text change.
        _top.Resize += (_, _) => PlaceClock();
        // UpdateClock returns early while no run exists, so before Begin the toggle takes effect
        // on the next clock update.
        _clock.Click += (_, _) => { _clockHidden = !_clockHidden; UpdateClock(); };
        _bottom.Controls.Add(_right);
        _bottom.Controls.Add(_left);

        // The body is added before the two bands, so the bands claim the top and bottom edges and
        // the body fills what remains between them.
        Controls.Add(_body);
        Controls.Add(_bottom);
        Controls.Add(_top);

        // Candidates agree not to copy, record, photograph or share the questions.
        // Casual capture is blocked at the window level - see CaptureGuard.
        CaptureGuard.Protect(this);

        _tick.Tick += (_, _) => UpdateClock();
        // The returned task is discarded; SaveAsync catches LearnApiException itself.
        _autosave.Tick += (_, _) => SaveAsync();
        // Only the form's own buttons close it; Alt+F4 and the title bar are refused.
        FormClosing += (_, e) => { if (!_closingAllowed && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };
        FormClosed += (_, _) => { _tick.Dispose(); _autosave.Dispose(); };
    }

    public ScoreReport? Report => _report;

    // MARK: introduction

    private void ShowWelcome(string modeTitle)
    {
        // Exam wording is used only when modeTitle is exactly "Exam"; any other title gets the
        // practice wording.
        var info = _info!;
        var exam = modeTitle == "Exam";
        var welcome =
            (exam
                ? $"**{info.Name}**\n\n" +
                  $"- {info.ItemCount} questions\n" +
                  $"- {FormatMinutes(info.Minutes)} on the clock\n" +
                  $"- Pass mark {info.PassScaled} out of 1000\n\n" +
                  "The questions are drawn from every domain in proportion to the exam outline. " +
                  "You can move back and forth, mark questions to come back to, and see every question's status on the Review screen. " +
                  "Answers and explanations appear after you end the exam.\n\n" +
                  "The clock starts when you choose **Start the exam** on the last of these screens. When it reaches zero, the exam ends by itself and is scored."
                : $"**{info.Name} - {modeTitle}**\n\n" +
                  "Answer at your own pace. Choose **Check answer** to see straight away whether you were right, with the explanation. " +
                  "Your answer to a question is final once checked.");

        // A null email falls back to "candidate".
        ShowIntroPage("Welcome, " + (_client.Email ?? "candidate"), welcome, "Next", () => ShowTutorial(exam));
        // Before a run exists, the clock shows the full allowance, formatted the same way as the
        // countdown.
        UpdateClockText(TimeSpan.FromMinutes(info.Minutes), "Time allowed");
    }

    internal void ShowTutorial(bool exam)
    {
        // The sentence about not returning to a case study is added only in exam mode.
        var tutorial =
            "**Moving around**\n" +
            "- **Next** (Alt+N) and **Previous** (Alt+P) move one question at a time.\n" +
            "- **Mark for review** (Alt+M) flags a question to come back to.\n" +
            "- **Review screen** (Alt+R) lists every question as Answered, Incomplete or Marked; click one to go to it, or review only the incomplete or marked ones.\n" +
            "- **End Exam** (Alt+E) finishes. You're asked to confirm, twice.\n\n" +
            "**Answering**\n" +
            "- One answer: click it (or press its letter). Several answers: the question says how many - choose exactly that many.\n" +
            "- Right-click an option to strike it out, as a note to yourself. It doesn't change your answer.\n" +
            "- Drag-and-drop: drag the steps or items into place, or select one and use the buttons beside it.\n" +
            "- Hotspot: click the right place in the diagram.\n" +
            "- **Exhibit** buttons open the exhibit in its own window.\n" +
            "- A case study shows the scenario on the left and its questions on the right." +
            (exam ? " Once you leave a case study, you can't go back to it." : "") +
            "\n\nThe time left is at the top right - click it to hide or show it.";

        ShowIntroPage("How the exam screen works", tutorial, "Next", () => ShowAgreement(exam));
    }

    internal void ShowAgreement(bool exam)
    {
        const string agreement =
            "Before you start, please confirm:\n\n" +
            "- These are SelroNix's own practice questions, written against the published exam objectives. They are for your study only.\n" +
            "- You won't copy, record, photograph, publish or share them. Every question you're shown is recorded against your account.\n" +
            "- SelroNix Learn isn't affiliated with the certification body or any test centre. Passing here doesn't guarantee passing the real exam.";
        // The agreement's button starts the session, and its label depends on the mode.
        ShowIntroPage("Candidate agreement", agreement,
            exam ? "I agree - start the exam" : "I agree - start", () => StartAsync());
    }

    /// <summary>
    /// Replaces the body with a scrollable heading and text and rebuilds the footer with Cancel on
    /// the left and one action button on the right. It is used by the three introduction pages and
    /// by the start-failure page.
    /// </summary>
    private void ShowIntroPage(string heading, string text, string next, Action onNext)
    {
        _screen = Screen.Intro;
        ClearBody();

        var page = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ExamColors.Page,
            Padding = new Padding(60, 40, 60, 40) };
        var title = new Label { Text = heading, AutoSize = true, Font = ExamColors.Body(18, FontStyle.Bold),
            ForeColor = ExamColors.AccentDark, Location = new Point(60, 40) };
        var body = new ReadOnlyText(12) { Location = new Point(60, 96) };
        body.SetText(text);
        page.Controls.Add(title);
        page.Controls.Add(body);
        // The text stays at most 900 px wide with 60 px on each side. For example, a page 1320 px
        // wide gives min(900, 1200) = 900.
        page.Resize += (_, _) => body.Width = Math.Min(900, page.ClientSize.Width - 120);
        // The initial width is also floored at 400, because the body may not be laid out yet. A
        // body 300 px wide gives max(400, 180) = 400.
        body.Width = Math.Min(900, Math.Max(400, _body.ClientSize.Width - 120));
        _body.Controls.Add(page);

        _left.Controls.Clear();
        _right.Controls.Clear();
        var cancel = ExamButton.Make("Cancel");
        cancel.Click += (_, _) => { _closingAllowed = true; Close(); };
        _left.Controls.Add(cancel);

        var go = ExamButton.Make(next);
        ExamButton.SetOn(go, true);
        go.Click += (_, _) => onNext();
        _right.Controls.Add(go);
        // Enter presses the action button; Begin clears this again.
        AcceptButton = go;
        go.Focus();
    }

    private async Task StartAsync()
    {
        // ShowBusy disables the footer buttons while the request runs.
        ShowBusy("Starting your session…");
        try
        {
            var session = await _start!();
            Begin(session);
        }
        catch (LearnApiException ex)
        {
            // Only LearnApiException is caught here, and it is shown as an intro page whose only
            // action closes the form.
            ShowIntroPage("The session couldn't start", ex.Message, "Close",
                () => { _closingAllowed = true; Close(); });
        }
    }

    private void Begin(SessionPayload session)
    {
        // The run is built from the session and the client's ServerOffset.
        _run = new ExamRun(session, _client.ServerOffset);
        // Don't let Enter's default - supplied by the intro screen's button - keep firing now
        // that an answer is being chosen.
        AcceptButton = null;

        // "free sample" takes precedence over the mode; exam mode adds no suffix and every other
        // session is "practice".
        _title.Text = session.ExamName + (session.Sample ? " - free sample" : session.IsExamMode ? "" : " - practice");
        _sub.Text = "Candidate: " + session.Candidate;
        BuildNavigation();
        // The timers start only after _run is set, because both handlers do nothing without it.
        _tick.Start();
        _autosave.Start();
        ShowItem();
        // Updating at once avoids showing the intro's "Time allowed" text until the first tick.
        UpdateClock();
    }

    private void BuildNavigation()
    {
        _left.Controls.Clear();
        _right.Controls.Clear();

        // Practice and exam runs differ in the End label, in the End confirmations, and in whether
        // a Check answer button exists.
        _end = ExamButton.Make(_run!.IsPractice ? "End practice" : "End Exam");
        _end.Click += (_, _) => EndAsync(false);
        _left.Controls.Add(_end);
        _left.Controls.Add(_status);

        _flag = ExamButton.Make("⚐  Mark for review");
        _flag.Click += (_, _) => { _run!.ToggleFlag(_run.Current!); UpdateNav(); };
        _prev = ExamButton.Make("◀  Previous");
        _prev.Click += (_, _) => GoToItem(_run!.PreviousIndex());
        _next = ExamButton.Make("Next  ▶");
        _next.Click += (_, _) => NextClicked();
        _review = ExamButton.Make("Review screen");
        _review.Click += (_, _) => ShowReviewScreen();

        if (_run!.IsPractice)
        {
            _check = ExamButton.Make("✔  Check answer");
            _check.Click += (_, _) => CheckAsync();
            _right.Controls.Add(_check);
        }

        // The footer flows left to right, so Check answer, when present, comes first, followed by
        // Mark, Previous, Next and Review.
        _right.Controls.AddRange(new Control[] { _flag, _prev, _next, _review });
        foreach (Control control in _right.Controls)
        {
            // Margins are set after the buttons are added, so every right-hand button gets the
            // same 8 px gap.
            control.Margin = new Padding(8, 0, 0, 0);
        }
    }

    // MARK: navigation between questions

    private void NextClicked()
    {
        // A null next index means there is no further question to move to, so Next opens the
        // review screen instead.
        var target = _run!.NextIndex();
        if (target == null)
        {
            ShowReviewScreen();
            return;
        }
        GoToItem(target);
    }

    /// <summary>
    /// Ignores a null target, which PreviousIndex and NextIndex can return. It asks for
    /// confirmation before leaving a case study, and it redraws and saves only when the run accepts
    /// the move.
    /// </summary>
    internal void GoToItem(int? target)
    {
        if (_run == null || target == null) return;

        var leaving = _run.SectionLeftBy(target.Value);
        if (leaving != null && !ConfirmLeaveSection(leaving))
        {
            return;
        }
        if (!_run.GoTo(target.Value)) return;

        ShowItem();
        SaveAsync();
    }

    private bool ConfirmLeaveSection(string caseStudy)
    {
        // Uses the case study's title when one matches the id, otherwise a generic phrase.
        var name = _run!.Session.CaseStudies.FirstOrDefault(c => c.Id == caseStudy)?.Title ?? "this case study";
        return Ask("You're leaving the case study \"" + name + "\".\n\n" +
                   "Once you leave it, you can't go back to its questions. Leave it?",
            "Leave the case study?");
    }

    private void ShowItem()
    {
        var run = _run!;
        _screen = Screen.Item;
        ClearBody();

        var item = run.Current!;
        if (!_struck.TryGetValue(item.Id, out var struck))
        {
            _struck[item.Id] = struck = new HashSet<string>();
        }
        var panel = new ItemPanel(item, run, struck) { Dock = DockStyle.Fill };

        // A case-study question gets a vertical split, with the scenario on the left and the
        // question on the right.
        var study = run.CaseStudyOf(item);
        if (study != null)
        {
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                BackColor = ExamColors.Line,
                SplitterWidth = 5,
                Orientation = Orientation.Vertical,
            };
            var caseStudy = new CaseStudyPanel(study) { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(caseStudy);
            split.Panel2.Controls.Add(panel);
            _body.Controls.Add(split);
            // The distance is set after the split is added to the body, so the width it reads is
            // current. It is 44% with a 300 px floor; a 1360 px body gives 598.
            split.SplitterDistance = Math.Max(300, (int)(_body.ClientSize.Width * 0.44));
        }
        else
        {
            _body.Controls.Add(panel);
        }
        UpdateNav();
        panel.Focus();
    }

    /// <summary>
    /// Brings the footer up to date for the current item: Previous by position and section lock,
    /// the flag's text, Check answer while the item is not yet checked, and the item count.
    /// </summary>
    private void UpdateNav()
    {
        var run = _run!;
        var item = run.Current;
        _prev!.Enabled = run.PreviousIndex() != null;
        _flag!.Text = run.IsFlagged(item) ? "⚑  Marked for review" : "⚐  Mark for review";
        if (_check != null) _check.Enabled = !run.IsLocked(item);
        _sub.Text = $"Question {run.Index + 1} of {run.Items.Count}    Candidate: {run.Session.Candidate}";
    }

    // MARK: checking an answer (practice)

    internal async Task CheckAsync()
    {
        // Checking needs a response. The Check button stays disabled after a successful check,
        // because a checked answer is final, and it is re-enabled only when the server call fails.
        var run = _run!;
        var item = run.Current!;
        var response = run.ResponseFor(item);
        if (response == null)
        {
            Tell("Answer the question first, then choose Check answer.");
            return;
        }

        _check!.Enabled = false;
        try
        {
            var review = await _client.CheckAsync(run.Session.Id, item.Id, response);
            run.ApplyCheck(item, review);
            // The candidate can navigate while the request is in flight. The result is drawn only
            // if the same item is still on screen; otherwise it is recorded in the run alone.
            if (_screen == Screen.Item && ReferenceEquals(run.Current, item)
                && _body.Controls.Count > 0)
            {
                FindItemPanel()?.ShowResult(review);
            }
            SetStatus("");
        }
        catch (LearnApiException ex)
        {
            _check.Enabled = true;
            Tell(ex.Message);
        }
        UpdateNav();
    }

    /// <summary>
    /// Finds the ItemPanel either directly in the body or in the right half of a case-study split,
    /// returning from the first split it meets.
    /// </summary>
    private ItemPanel? FindItemPanel()
    {
        foreach (Control control in _body.Controls)
        {
            if (control is ItemPanel panel) return panel;
            if (control is SplitContainer split)
            {
                return split.Panel2.Controls.OfType<ItemPanel>().FirstOrDefault();
            }
        }
        return null;
    }

    // MARK: review screen

    internal void ShowReviewScreen()
    {
        var run = _run!;
        // When sections lock and the current question's case study is still open, entering the
        // review screen counts as leaving it. Declining keeps the candidate on the question.
        if (run.SectionLock())
        {
            var studyId = run.Current!.CaseStudy;
            if (studyId != null && !run.IsClosed(studyId))
            {
                if (!ConfirmLeaveSection(studyId)) return;
                run.CloseSection(studyId);
            }
        }
        run.EndReview();
        _screen = Screen.Review;
        ClearBody();

        var review = new ReviewScreen(run);
        // Choosing a question goes through GoToItem, so the case-study leaving rules apply here
        // too.
        review.ItemChosen += index => { GoToItem(index); };
        review.ReviewRequested += filter =>
        {
            if (run.StartReview(filter))
            {
                ShowItem();
                SaveAsync();
            }
            else
            {
                // Any filter other than Marked gets the incomplete-questions message.
                Tell(filter == ReviewFilter.Marked
                    ? "No questions are marked for review."
                    : "Every question is answered.");
            }
        };
        _body.Controls.Add(review);

        // Only End and Review stay usable on this screen. The next ClearBody, run when another
        // screen is shown, re-enables the rest.
        _flag!.Enabled = _prev!.Enabled = _next!.Enabled = false;
        if (_check != null) _check.Enabled = false;
        // For example, 60 questions with 4 incomplete and 2 marked reads "56 answered, 4
        // incomplete, 2 marked".
        _sub.Text = $"Review screen - {run.Items.Count - run.CountIncomplete} answered, {run.CountIncomplete} incomplete, {run.CountMarked} marked" +
            $"    Candidate: {run.Session.Candidate}";
        SaveAsync();
    }

    // MARK: clock

    private void UpdateClock()
    {
        if (_run == null) return;
        var now = DateTime.UtcNow;
        var remaining = _run.Remaining(now);

        // A null remaining time marks an untimed session, handled in the else branch.
        if (remaining is { } left)
        {
            UpdateClockText(left, "Time remaining");
            // The clock turns warning-coloured at 15 minutes left and light red at 5.
            _clock.ForeColor = left <= TimeSpan.FromMinutes(5) ? Color.FromArgb(255, 180, 168)
                : left <= TimeSpan.FromMinutes(15) ? ExamColors.Warning : Color.White;
            // The 15-minute notice needs a session over 30 minutes and fires only between 5 and 15
            // minutes left. A 20-minute session, or one resumed with 3 minutes left, never shows
            // it.
            if (!_warned15 && left <= TimeSpan.FromMinutes(15) && left > TimeSpan.FromMinutes(5)
                && _run.Session.Minutes > 30)
            {
                _warned15 = true;
                SetStatus("15 minutes left.");
            }
            if (!_warned5 && left <= TimeSpan.FromMinutes(5) && left > TimeSpan.Zero
                && _run.Session.Minutes > 10)
            {
                _warned5 = true;
                SetStatus("5 minutes left.");
            }
            // Time-up ends the run only from the question or review screens. _finishing stops the
            // repeated ticks from starting a second end.
            if (left <= TimeSpan.Zero && !_finishing && _screen is Screen.Item or Screen.Review)
            {
                EndAsync(timeUp: true);
            }
        }
        else
        {
            // Untimed sessions show the time taken so far.
            UpdateClockText(_run.Elapsed(now), "Time so far");
        }
    }

    private void UpdateClockText(TimeSpan t, string caption)
    {
        // Negative times are clamped, so an overrun shows 00:00:00.
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        _clock.Text = _clockHidden
            ? "Show time"
            : $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        _clockCaption.Text = _clockHidden ? "" : caption;
        PlaceClock();
    }

    private void PlaceClock()
    {
        // Both labels are right-aligned 20 px from the band's edge.
        _clock.Location = new Point(_top.ClientSize.Width - _clock.Width - 20, 10);
        _clockCaption.Location = new Point(_top.ClientSize.Width - _clockCaption.Width - 20, 44);
    }

    // MARK: saving

    private async Task SaveAsync()
    {
        var run = _run;
        // Nothing is saved without a run, with no changes, or once finishing has begun.
        if (run == null || !run.Dirty || _finishing) return;
        // One save at a time; the autosave and the navigation save shouldn't overlap and race
        // each other on the server.
        if (!await _saveGate.WaitAsync(0)) return;
        try
        {
            await _client.SaveProgressAsync(run.Session.Id, run.Snapshot());
            SetStatus("Answers saved.");
        }
        catch (LearnApiException ex) when (ex.Offline)
        {
            SetStatus("Offline - your answers are kept here and saved when the connection is back.");
        }
        catch (LearnApiException ex)
        {
            SetStatus(ex.Message);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    // MARK: finishing

    internal async Task EndAsync(bool timeUp)
    {
        var run = _run;
        if (_finishing) return;

        // Only an ending the candidate asked for is confirmed; time-up skips straight to scoring.
        if (!timeUp)
        {
            var incomplete = run.CountIncomplete;
            var marked = run.CountMarked;
            // For example, 1 incomplete and 3 marked gives "1 question is incomplete. 3 questions
            // are marked for review. End the exam now?"
            var warning =
                (incomplete > 0 ? $"{incomplete} question{(incomplete == 1 ? " is" : "s are")} incomplete. " : "") +
                (marked > 0 ? $"{marked} question{(marked == 1 ? " is" : "s are")} marked for review. " : "");
            if (!Ask(warning + "End the " + (run.IsPractice ? "practice session" : "exam") + " now?",
                    run.IsPractice ? "End practice" : "End Exam"))
            {
                return;
            }
            // Exam runs need a second confirmation, unless time ran out during the first; practice
            // runs end after one.
            if (!run.IsPractice && !_finishing && !Ask("Are you sure? You won't be able to change any answer after this.", "End Exam"))
            {
                return;
            }
            // The clock keeps running behind the questions above; if time ran out meanwhile, the
            // time-up end has already scored the run.
            if (_finishing) return;
        }

        // Both timers stop before the first await, so no autosave or second time-up runs during
        // scoring.
        _finishing = true;
        _tick.Stop();
        _autosave.Stop();
        if (timeUp)
        {
            Tell("Time is up. Your exam is being scored with the answers you've given.");
        }

        _screen = Screen.Finishing;
        // Each failure asks whether to retry, with No as the default button. Retrying shows the
        // busy text again and resends the same full snapshot.
        while (true)
        {
            ShowBusy("Scoring your " + (run.IsPractice ? "session" : "exam") + "…");
            try
            {
                _report = await _client.FinishAsync(run.Session.Id, run.Snapshot());
                break;
            }
            catch (LearnApiException ex)
            {
                if (Ask(ex.Message + "\n\nYour answers are safe in this window. Try again?",
                        "Couldn't reach SelroNix Learn"))
                {
                    continue;
                }
                // Giving up closes the form without a report.
                _closingAllowed = true;
                Close();
                return;
            }
        }
        ShowReport(_report);
    }

    /// <summary>
    /// Shows the report with the chrome cleared: no clock, and only Review answers, Save and Close
    /// in the footer. Closing is allowed from here on.
    /// </summary>
    private void ShowReport(ScoreReport report)
    {
        _screen = Screen.Report;
        _closingAllowed = true;
        ClearBody();

        _left.Controls.Clear();
        _right.Controls.Clear();
        _clock.Text = "";
        _clockCaption.Text = "";
        _sub.Text = "Score report    Candidate: " + report.Candidate;

        // Domains come from the run when one exists.
        var view = new ScoreReportView(report, _run?.Session.Domains);
        _body.Controls.Add(view);

        var review = ExamButton.Make("Review answers");
        review.Click += (_, _) => ShowReviewAnswers(report);
        var save = ExamButton.Make("Save score report");
        save.Click += (_, _) => ScoreReportView.SaveHtml(this, report);
        var close = ExamButton.Make("Close");
        ExamButton.SetOn(close, true);
        close.Click += (_, _) => Close();
        _right.Controls.AddRange(new Control[] { review, save, close });
        foreach (Control control in _right.Controls)
        {
            control.Margin = new Padding(8, 0, 0, 0);
        }
    }

    /// <summary>
    /// Swaps the report for the answer review and hides the footer button whose text is "Review
    /// answers". ShowReport rebuilds the footer, so the button returns on the way back.
    /// </summary>
    internal void ShowReviewAnswers(ScoreReport report)
    {
        ClearBody();
        var view = new ReviewAnswersView(report);
        _body.Controls.Add(view);

        _left.Controls.Clear();
        var back = ExamButton.Make("◀  Score report");
        back.Click += (_, _) => ShowReport(report);
        _left.Controls.Add(back);
        foreach (Control control in _right.Controls)
        {
            if (control.Text == "Review answers") control.Visible = false;
        }
    }

    // MARK: plumbing

    private void ShowBusy(string text)
    {
        // The label is added before the footer buttons are disabled, and the next ClearBody
        // re-enables them.
        ClearBody();
        _body.Controls.Add(new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = ExamColors.Body(14),
            ForeColor = ExamColors.Muted,
        });
        foreach (Control control in _left.Controls) control.Enabled = false;
        foreach (Control control in _right.Controls) control.Enabled = false;
    }

    private void ClearBody()
    {
        // The children are copied to a list first, because removing them changes the collection
        // being walked. Each removed control is disposed.
        foreach (var control in _body.Controls.Cast<Control>().ToList())
        {
            _body.Controls.Remove(control);
            control.Dispose();
        }
        foreach (Control control in _left.Controls) control.Enabled = true;
        foreach (Control control in _right.Controls) control.Enabled = true;
    }

    private void SetStatus(string text)
    {
        // An async save can finish after the form has closed, so the status label is written only
        // while the form is not disposed.
        if (!IsDisposed) _status.Text = text;
    }

    private bool Ask(string text, string title)
    {
        if (AskOverride != null) return AskOverride(text);
        // No is the default button, so pressing Enter declines.
        return MessageBox.Show(this, text, title, MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private void Tell(string text)
    {
        if (TellOverride != null)
        {
            TellOverride(text);
        }
        else
        {
            MessageBox.Show(this, text, "SelroNix Learn", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// 45 gives "45 minutes", 60 gives "1 hour", 90 gives "1 hour 30 minutes", and 150 gives "2
    /// hours 30 minutes".
    /// </summary>
    private static string FormatMinutes(int minutes) =>
        minutes < 60 ? $"{minutes} minutes" : $"{minutes / 60} hour{(minutes >= 120 ? "s" : "")}" +
            (minutes % 60 > 0 ? $" {minutes % 60} minutes" : "");

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Letter shortcuts choose an answer, but not while the candidate is typing somewhere.
        if (_screen == Screen.Item && _run != null)
        {
            // The Alt shortcuts work only on the question screen. Alt+C also requires an enabled
            // Check button.
            switch (keyData)
            {
                case Keys.Alt | Keys.N:
                    NextClicked();
                    return true;
                case Keys.Alt | Keys.P:
                    GoToItem(_run.PreviousIndex());
                    return true;
                case Keys.Alt | Keys.M:
                    _run.ToggleFlag(_run.Current!);
                    UpdateNav();
                    return true;
                case Keys.Alt | Keys.R:
                    ShowReviewScreen();
                    return true;
                case Keys.Alt | Keys.E:
                    EndAsync(false);
                    return true;
                case Keys.Alt | Keys.C when _check?.Enabled == true:
                    CheckAsync();
                    return true;
                default:
                    // Keys without Ctrl or Alt are tested as answer letters; Shift is allowed
                    // through.
                    if ((keyData & (Keys.Control | Keys.Alt)) == 0)
                    {
                        var key = keyData & Keys.KeyCode;
                        // A to H map to option letters, so Keys.C gives 'C'. If HandleLetter
                        // returns false, the key falls through to normal handling.
                        if (key is >= Keys.A and <= Keys.H && ActiveControl is not TextBoxBase
                            && FindItemPanel() is { } item && item.HandleLetter((char)('A' + ((int)key - (int)Keys.A))))
                        {
                            return true;
                        }
                    }
                    break;
            }
        }

        // Select-all, copy and print are swallowed so the questions can't be copied or printed.
        if (keyData is (Keys.Control | Keys.A) or (Keys.Control | Keys.C) or (Keys.Control | Keys.P))
        {
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
