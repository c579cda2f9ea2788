/*
 * Builds the main window: a header with a buy action and update controls, a left rail with Exams
 * and History plus the standard menu, and four pages stacked in one layer panel. ShowPage makes
 * one page visible at a time and highlights its rail item. Any request for Exams, History or
 * Account goes to the sign-in page while the client has no session. Sign-in, sign-out and exam-end
 * events move between pages or reload the lists. The first page is chosen only once the window is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SelroNix.Ui;
using SyteNor.Api;
namespace SyteNor.UI;

internal sealed class MainForm : Form
{
    private readonly LearnClient _client;
    private readonly AppSettings _settings;
    private readonly HeaderBar _header;
    private readonly NavRail _nav;
    private readonly LayerPanel _layer;
    private readonly AppUpdates _updates;
    private readonly StandardMenu _menu;
    private readonly NavItem _exams;
    private readonly NavItem _history;
    private readonly SignInPage _signIn;
    private readonly ExamsPage _examsPage;
    private readonly HistoryPage _historyPage;
    private readonly AccountPage _accountPage;
    private readonly FluentButton _buy;

    public MainForm(LearnClient client)
    {
        // Loaded once and shared: the exams page gets a lambda that returns this same instance, so
        // it sees any change made by the Settings toggle.
        _settings = AppSettings.Load();
        _nav = new NavRail { Dock = DockStyle.Left };
        _layer = new LayerPanel { Dock = DockStyle.Fill };
        _client = client;
        Text = "SelroNix Learn";
        Font = Fluent.Body();
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Fluent.Canvas;
        // If the icon can't be extracted, the failure is swallowed and the form keeps its default
        // icon, which is also what the header receives below.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }
        MinimumSize = new Size(1000, 680);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1280, 820);

        _header = new HeaderBar(Icon,
            new Label { Text = "SelroNix Learn" },
            new Label { Text = "Practice exams that feel like the real test centre." });
        _buy = _header.AddAction("Buy a pass", Fluent.Glyph.Cart);
        _buy.Click += (_, _) => Ui.Open(_client.WebUrl("account"));
        _updates = new AppUpdates(this, "SelroNix Learn", "learn");
        _updates.AddTo(_header);

        // Account and settings live behind the hamburger - so those two sections are
        // all there is in the rail.
        _exams = _nav.Add(Ui.ExamGlyph, "Exams", false, false);
        _history = _nav.Add(Fluent.Glyph.History, "History", false, false);

        _signIn = new SignInPage(client);
        _examsPage = new ExamsPage(client, () => _settings);
        _historyPage = new HistoryPage(client);
        _accountPage = new AccountPage(client);

        // This app's menu: the page Settings goes and gets is this app's own.
        _menu = StandardMenu.AddTo(_nav, _updates,
            new StandardPages { Host = _layer, Licence = null, OpenLicence = () => ShowPage(_client.HasSession ? _accountPage : _signIn, _menu.Licence), SettingsCards = SettingsCards });
        _menu.Licence.Text = "Account";
        _menu.Licence.AccessibleName = "Account";
        // Items that belong to the standard menu return early so the menu handles them itself.
        _nav.ItemInvoked += item => { if (_menu.Contains(item)) return; if (item == _exams) ShowPage(_client.HasSession ? _examsPage : _signIn, item); else if (item == _history) ShowPage(_client.HasSession ? _historyPage : _signIn, item); };
        // All pages start hidden; ShowPage reveals one at a time.
        foreach (var page in new Control[] { _signIn, _examsPage, _historyPage, _accountPage })
        {
            page.Visible = false;
            _layer.Controls.Add(page);
        }
        // The fill panel is added first and the header last, so in WinForms docking order the
        // header takes the whole top width, the rail the left side below it, and the layer the
        // rest.
        Controls.Add(_layer);
        Controls.Add(_nav);
        Controls.Add(_header);
        Fluent.ApplyWindowChrome(this);
        Fluent.ThemeClassicControls(this);

        _signIn.SignedIn += () => ShowPage(_examsPage, _exams);
        _accountPage.SignedOut += SignedOut;
        // The IsDisposed check stops BeginInvoke from running on a form that has already closed.
        _client.SignedOut += () => { if (!IsDisposed) BeginInvoke(new Action(SignedOut)); };// may come from another thread
        // After a session ends, both lists reload so the new result appears in History.
        _examsPage.SessionEnded += () => { _examsPage.LoadAsync(); _historyPage.LoadAsync(); };
        // The update check needs this window's handle, which does not exist until it is shown.
        Shown += (_, _) => { _updates.Entitled = true; _updates.Start(); if (_client.HasSession) { ShowPage(_examsPage, _exams); } else { ShowPage(_signIn, _exams); _signIn.FocusFirst(); } };
    }

    /// <summary>Shows the page a tour asks for by name; anything unknown shows the sign-in page.</summary>
    internal void ShowForTour(string page)
    {
        switch (page)
        {
            case "exams": ShowPage(_examsPage, _exams); break;
            case "history": ShowPage(_historyPage, _history); break;
            // Unlike the rail and menu, this shows the account page whether or not there is a
            // session.
            case "account": ShowPage(_accountPage, _menu.Licence); break;
            default: ShowPage(_signIn, _exams); break;
        }
    }

    /// <summary>
    /// Shared by the account page's sign-out and the client's own sign-out event; either way the
    /// user lands on sign-in with an explanation.
    /// </summary>
    private void SignedOut()
    {
        ShowPage(_signIn, _exams);
        _signIn.Explain("You're signed out of SelroNix Learn on this PC. Sign in to carry on.", InfoKind.Info);
    }

    private void ShowPage(Control page, NavItem item)
    {
        foreach (Control c in _layer.Controls)
        {
            // Only the four page types are toggled, so any other control in the layer keeps its
            // visibility; BringToFront then puts the chosen page above them.
            if (c is ExamsPage or HistoryPage or AccountPage or SignInPage)
                c.Visible = (c == page);
        }
        page.BringToFront();
        _nav.Select(item);
    }

    /// <summary>The full Settings page, returned card by card for the standard Settings entry to host.</summary>
    private IEnumerable<Control> SettingsCards()
    {
        // A new toggle is built on each call from the current setting, and each flip is saved to
        // disk straight away.
        var toggle = new ToggleSwitch { Checked = _settings.FullScreenExam };
        toggle.CheckedChanged += (_, _) => { _settings.FullScreenExam = toggle.Checked; _settings.Save(); };
        yield return new SettingCard(Ui.ScreenGlyph, "Exam window fills the screen", "Like a test centre: the exam takes the whole screen, with nothing else showing. Turn off to sit exams in a normal window.", toggle);
        // This card has no control; it only displays the server the client talks to.
        yield return new SettingCard(Ui.WebGlyph, "SelroNix Learn server", $"{_client.Server} - questions are fetched for each session and never saved on this PC.");
    }
}
