/*
 * Signs the user in with email and password, then handles the server's answer in GoAsync. A
 * required code reveals the code field. A device limit asks which PC to sign out, stores its id
 * and retries. Success clears the secrets and raises SignedIn. API errors appear in the info bar,
 * and the disabled Sign in button blocks a second attempt while one is still running.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using SelroNix.Ui;
using SyteNor.Api;
namespace SyteNor.UI;

/// <summary>Sign in to a SelroNix Learn account. The same account as the website; this sheet needs no browser.</summary>
internal sealed class SignInPage : PageView
{
    private readonly LearnClient _client;
    private readonly TextBox _email = new() { Width = 360 };
    private readonly TextBox _password = new() { Width = 360, UseSystemPasswordChar = true };
    /// <summary>
    /// The code field and its label stay hidden until the server first asks for a code.
    /// </summary>
    private readonly TextBox _code = new() { Width = 160 };
    private readonly Label _codeLabel = new() { Text = "Code from your authenticator app", AutoSize = true, Visible = false };
    private readonly InfoBar _info = new() { Visible = false };
    private readonly FluentButton _go = Button("Sign in", kind: FluentButtonKind.Accent);
    /// <summary>
    /// Sent with each attempt and cleared only after a successful sign-in, so a failed retry keeps
    /// the chosen PC.
    /// </summary>
    private int? _replace;// a device to sign out, once offered

    public event Action? SignedIn;

    public SignInPage(LearnClient client) : base("Sign in", "Use your SelroNix Learn account - the one you made at learn.selronix.example.")
    {
        _client = client;
        // Prefills the last email the client knows, so FocusFirst can go straight to the password.
        _email.Text = client.Email ?? "";
        foreach (var input in new[] { _email, _password, _code })
        {
            input.Font = Fluent.Body(10.5f);
            FluentInput.Apply(input);
        }
        _codeLabel.Font = Fluent.BodyStrong();
        _codeLabel.ForeColor = Fluent.TextPrimary;
        _code.Visible = false;

        var form = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, BackColor = Color.Transparent };
        form.Controls.Add(Label("Email address"));
        form.Controls.Add(_email);
        form.Controls.Add(Label("Password"));
        form.Controls.Add(_password);
        form.Controls.Add(_codeLabel);
        form.Controls.Add(_code);
        _go.Margin = new Padding(0, 16, 0, 0);
        _go.Click += async (_, _) => await GoAsync();
        form.Controls.Add(_go);

        var account = new SettingCard(Ui.AccountGlyph, "Your account", "SelroNix Learn signs in once on this PC and stays signed in. It works on two PCs at a time.");
        account.AddBody(form);
        Add(_info, 10);
        Add(account, 10);

        var signUp = new SettingCard(Ui.WebGlyph, "No account yet?", "Create one free at learn.selronix.example, confirm your email address, then sign in here. Every exam has a free sample.");
        var create = Button("Create an account", Ui.WebGlyph);
        create.Click += (_, _) => Ui.Open(client.WebUrl("register"));
        var forgot = Button("Forgotten password");
        forgot.Click += (_, _) => Ui.Open(client.WebUrl("forgot"));
        signUp.AddBody(Row(create, forgot));
        Add(signUp, 10);

        // Enter in the password or code box starts sign-in; SuppressKeyPress stops the key
        // reaching the box.
        _password.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = GoAsync(); } };
        _code.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = GoAsync(); } };
    }

    private static Label Label(string text) => new() { Text = text, AutoSize = true, Font = Fluent.BodyStrong(), ForeColor = Fluent.TextPrimary, BackColor = Color.Transparent, Margin = new Padding(0, 10, 0, 4) };

    /// <summary>
    /// Focuses email when it is empty, else password.
    /// </summary>
    public void FocusFirst() => (string.IsNullOrEmpty(_email.Text) ? _email : _password).Focus();

    public void Explain(string message, InfoKind kind = InfoKind.Warning)
    {
        _info.Kind = kind;
        _info.Message = message;
        _info.Visible = true;
    }

    private async Task GoAsync()
    {
        // Clicks or Enter presses during a pending attempt return here.
        if (!_go.Enabled) return;
        _go.Enabled = false;
        _info.Visible = false;
        try
        {
            // The code is sent only once its field has been revealed; before that it is null.
            var result = await _client.SignInAsync(_email.Text, _password.Text, _code.Visible ? _code.Text : null, _replace);
            if (result.NeedsCode)
            {
                // Returns with the email and password left in place, and the finally block
                // re-enables the button for the second attempt.
                _codeLabel.Visible = _code.Visible = true;
                _code.Focus();
                Explain("Your account has two-step sign-in. Enter the 6-digit code from your authenticator app (or a recovery code).", InfoKind.Info);
                return;
            }
            if (result.DeviceLimit is { Count: > 0 } used)
            {
                using var dialog = new FormDialog("Signed in on two PCs already", FindForm()?.Icon, "Sign that PC out", "SelroNix Learn can be signed in on two PCs at a time. Choose one to sign out - it will ask for the password next time it's used.");
                // Lists the PCs in the order they were returned with the first preselected, so the
                // combo's SelectedIndex maps straight back into used below.
                var choice = dialog.AddChoice("PC", used.Select(d => $"{d.Name} (last used {Ui.Date(d.LastSeenUtc)})"), 0, width: 240);
                // Cancelling leaves _replace unchanged and just re-enables the button.
                if (dialog.ShowDialog(FindForm()!) != DialogResult.OK) return;
                _replace = used[((ComboBox)choice).SelectedIndex].Id;
                // The button must be enabled again before the recursive call, or the guard at the
                // top would return at once.
                _go.Enabled = true;
                await GoAsync();// with it chosen
                return;
            }
            // Clears the secrets and hides the code field so a later sign-in on this page starts
            // fresh.
            _password.Text = _code.Text = "";
            _codeLabel.Visible = _code.Visible = false;
            _replace = null;
            SignedIn?.Invoke();// -> the exams page
        }
        catch (LearnApiException ex)
        {
            // Offline failures show as warnings, other API errors as errors.
            Explain(ex.Message, ex.Offline ? InfoKind.Warning : InfoKind.Error);
            // For an unconfirmed account the message is replaced by one with a hint, shown with
            // the default Warning kind.
            if (ex.Code == "unconfirmed") Explain(ex.Message + " (learn.selronix.example > Sign in can send the link again.)");
        }
        finally { _go.Enabled = true; }
    }
}
