/*
 * Stand-in for SelroNix.Ui's FormDialog (the maker's shell library, not served): a modal dialog
 * with a text, fields added by the caller, and OK / Cancel. Check, when set, runs on OK; a
 * non-null answer is shown and keeps the dialog open.
 */
namespace SelroNix.Ui;

public sealed class FormDialog : Form
{
    private readonly FlowLayoutPanel _fields = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16) };
    private readonly Label _error = new() { AutoSize = true, ForeColor = Color.FromArgb(196, 43, 28), Visible = false };

    public FormDialog(string title, Icon? icon, string okText, string text)
    {
        Text = title;
        if (icon is not null) Icon = icon;
        Font = Fluent.Body();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 420);
        _fields.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(470, 0), Margin = new Padding(0, 0, 0, 12) });
        var ok = new Button { Text = okText, AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            var problem = Check?.Invoke();
            _error.Text = problem ?? "";
            _error.Visible = problem is not null;
            if (problem is null) DialogResult = DialogResult.OK;
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.AddRange(new Control[] { cancel, ok, _error });
        Controls.Add(_fields);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public Func<string?>? Check { get; set; }

    public Control AddChoice(string label, IEnumerable<string> items, int selected, int width)
    {
        AddLabel(label);
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = width };
        box.Items.AddRange(items.Cast<object>().ToArray());
        box.SelectedIndex = selected;
        _fields.Controls.Add(box);
        return box;
    }

    public CheckBox AddCheck(string text, bool isChecked = false)
    {
        var box = new CheckBox { Text = text, Checked = isChecked, AutoSize = true };
        _fields.Controls.Add(box);
        return box;
    }

    public NumericUpDown AddNumber(string label, decimal value, decimal min, decimal max)
    {
        AddLabel(label);
        var box = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Min(max, Math.Max(min, value)), Width = 100 };
        _fields.Controls.Add(box);
        return box;
    }

    private void AddLabel(string text) => _fields.Controls.Add(new Label { Text = text, AutoSize = true, Margin = new Padding(0, 8, 0, 2) });
}
