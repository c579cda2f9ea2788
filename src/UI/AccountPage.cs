/*
 * Shows the signed-in account each time the page becomes visible: the email, the passes with their
 * dates, whether two-step sign-in is on, and the devices with this PC marked. Sign out signs out
 * through the client and raises SignedOut. API errors show in the InfoBar, except "signed_out".
 */
using SelroNix.Ui;
using SyteNor.Api;
using SyteNor.Core;

namespace SyteNor.UI;

/// <summary>The account this PC is signed in to, and signing out.</summary>
internal sealed class AccountPage : PageView
{
    private readonly LearnClient _client;
    private readonly InfoBar _info = new() { Visible = false };
    private readonly TableLayoutPanel _list = new() { AutoSize = true, ColumnCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty };

    public AccountPage(LearnClient client) : base("Account", "Your SelroNix Learn account: passes, sign-in and the PCs it is used on.")
    {
        _client = client;
        _list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var signOut = Button("Sign out", Ui.SignOutGlyph);
        signOut.Click += async (_, _) => await SignOutAsync();
        Add(_info);
        Add(_list);
        Add(Row(signOut));
        VisibleChanged += (_, _) => { if (Visible) _ = LoadAsync(); };
    }

    public event Action? SignedOut;

    public async Task LoadAsync()
    {
        if (!_client.HasSession) return;
        try
        {
            var account = await _client.AccountAsync();
            _info.Visible = false;
            foreach (var old in _list.Controls.Cast<Control>().ToList()) { _list.Controls.Remove(old); old.Dispose(); }
            AddCard(new SettingCard(Ui.AccountGlyph, account.Email,
                "Two-step sign-in is " + (account.TwoFactor ? "on." : "off.")));
            AddCard(new SettingCard(Ui.ExamGlyph, "Passes", account.Passes.Count == 0 ? "No passes yet."
                : string.Join("\n", account.Passes.Select(p => $"{p.Name}: {Ui.Date(p.FromUtc)} to {Ui.Date(p.UntilUtc)}"))));
            AddCard(new SettingCard(Ui.PcGlyph, "PCs signed in", string.Join("\n", account.Devices.Select(d =>
                d.Name + (d.ThisDevice ? " (this PC)" : "") + $" - last used {Ui.DateTimeText(d.LastSeenUtc)}"))));
        }
        catch (LearnApiException exception) when (exception.Code != "signed_out")
        {
            _info.Kind = exception.Offline ? InfoKind.Warning : InfoKind.Error;
            _info.Message = exception.Message;
            _info.Visible = true;
        }
        catch (LearnApiException) { }
    }

    private async Task SignOutAsync()
    {
        try { await _client.SignOutAsync(); }
        catch (LearnApiException) { }
        SignedOut?.Invoke();
    }

    private void AddCard(Control c)
    {
        c.Dock = DockStyle.Top;
        c.Margin = new Padding(0, 0, 0, 10);
        _list.Controls.Add(c);
    }
}
