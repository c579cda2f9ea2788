/*
 * Stand-in for SelroNix.Ui's shell controls (the maker's shell library, not served): buttons, the
 * scrolling page, the message strip, the header, the navigation rail, the layer that holds the
 * pages, cards and the toggle switch. Plain Windows Forms controls doing what their callers need.
 */
namespace SelroNix.Ui;

public enum FluentButtonKind { Standard, Accent }

public class FluentButton : Button
{
    public FluentButton(string text, FluentButtonKind kind = FluentButtonKind.Standard)
    {
        Text = text;
        AutoSize = true;
        FlatStyle = FlatStyle.Flat;
        MinimumSize = new Size(0, 34);
        Padding = new Padding(8, 2, 8, 2);
        Margin = new Padding(0, 0, 8, 0);
        UseVisualStyleBackColor = false;
        BackColor = kind == FluentButtonKind.Accent ? Color.FromArgb(0, 95, 184) : Fluent.Card;
        ForeColor = kind == FluentButtonKind.Accent ? Color.White : Fluent.TextPrimary;
        FlatAppearance.BorderColor = Fluent.CardStroke;
    }
}

public enum InfoKind { Info, Warning, Error }

/// <summary>A coloured message strip.</summary>
public sealed class InfoBar : Label
{
    private InfoKind _kind;

    public InfoBar()
    {
        AutoSize = true;
        MaximumSize = new Size(820, 0);
        Padding = new Padding(12, 8, 12, 8);
        Kind = InfoKind.Info;
    }

    public InfoKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            BackColor = value switch
            {
                InfoKind.Error => Color.FromArgb(253, 231, 233),
                InfoKind.Warning => Color.FromArgb(255, 244, 206),
                _ => Color.FromArgb(230, 242, 252),
            };
        }
    }

    public string Message { get => Text; set => Text = value; }
}

/// <summary>The base of the pages: a title, a subtitle, then controls stacked top to bottom, scrolling.</summary>
public class PageView : Panel
{
    private readonly TableLayoutPanel _column = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Color.Transparent };

    public PageView(string title, string subtitle)
    {
        AutoScroll = true;
        Dock = DockStyle.Fill;
        BackColor = Fluent.Canvas;
        Padding = new Padding(32, 24, 32, 24);
        _column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(_column);
        Add(new Label { Text = title, AutoSize = true, Font = Fluent.Body(20f, FontStyle.Bold), ForeColor = Fluent.TextPrimary }, 4);
        Add(Caption(subtitle, new Padding(0, 0, 0, 16), 820));
    }

    protected void Add(Control control, int gap = 10)
    {
        control.Margin = new Padding(0, 0, 0, gap);
        if (!control.AutoSize) control.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        _column.Controls.Add(control);
    }

    public static FluentButton Button(string text, string? glyph = null, FluentButtonKind kind = FluentButtonKind.Standard) => new(text, kind);

    public static Control Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, BackColor = Color.Transparent, Margin = new Padding(0, 8, 0, 0) };
        row.Controls.AddRange(controls);
        return row;
    }

    public static Label Caption(string text, Padding margin, int width) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(width, 0), Margin = margin,
        Font = Fluent.Body(), ForeColor = Fluent.TextSecondary, BackColor = Color.Transparent,
    };
}

/// <summary>The band across the top: icon, title, subtitle and action buttons on the right.</summary>
public sealed class HeaderBar : Panel
{
    private readonly FlowLayoutPanel _actions = new() { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, 14, 8, 0) };

    public HeaderBar(Icon? icon, Label title, Label subtitle)
    {
        Dock = DockStyle.Top;
        Height = 64;
        BackColor = Fluent.Card;
        title.AutoSize = subtitle.AutoSize = true;
        title.Font = Fluent.Body(13f, FontStyle.Bold);
        title.Location = new Point(16, 8);
        subtitle.ForeColor = Fluent.TextSecondary;
        subtitle.Location = new Point(16, 36);
        Controls.Add(_actions);
        Controls.Add(title);
        Controls.Add(subtitle);
    }

    public FluentButton AddAction(string text, string? glyph)
    {
        var button = new FluentButton(text);
        _actions.Controls.Add(button);
        return button;
    }

    internal void AddControl(Control control) => _actions.Controls.Add(control);
}

public sealed class NavItem : Button
{
    internal NavItem(string text)
    {
        Text = text;
        AccessibleName = text;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        TextAlign = ContentAlignment.MiddleLeft;
        Dock = DockStyle.Top;
        Height = 40;
        Padding = new Padding(12, 0, 0, 0);
    }
}

/// <summary>The navigation rail down the left: items at the top, the standard menu's at the bottom.</summary>
public sealed class NavRail : Panel
{
    private readonly Panel _top = new() { Dock = DockStyle.Top, AutoSize = true };
    private readonly Panel _bottom = new() { Dock = DockStyle.Bottom, AutoSize = true };

    public NavRail()
    {
        Width = 200;
        BackColor = Fluent.Canvas;
        Controls.Add(_top);
        Controls.Add(_bottom);
    }

    public event Action<NavItem>? ItemInvoked;

    public NavItem Add(string glyph, string text, bool bottom, bool separated)
    {
        var item = new NavItem(text);
        if (separated) item.Margin = new Padding(0, 8, 0, 0);
        item.Click += (_, _) => ItemInvoked?.Invoke(item);
        var group = bottom ? _bottom : _top;
        group.Controls.Add(item);
        item.BringToFront();  // docked top: the last added goes below the others
        return item;
    }

    public void Select(NavItem item)
    {
        foreach (var other in _top.Controls.Cast<Control>().Concat(_bottom.Controls.Cast<Control>()))
            other.BackColor = other == item ? Fluent.Selection : Fluent.Canvas;
    }
}

/// <summary>Holds the pages on top of one another.</summary>
public sealed class LayerPanel : Panel { }

public class CardPanel : Panel
{
    public CardPanel()
    {
        BackColor = Fluent.Card;
        Padding = new Padding(16);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Fluent.CardStroke);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>A card with a title, a text, an optional control on the right and a body below.</summary>
public sealed class SettingCard : CardPanel
{
    private readonly TableLayoutPanel _body = new() { AutoSize = true, ColumnCount = 1, Location = new Point(16, 16), BackColor = Color.Transparent };

    public SettingCard(string glyph, string title, string text, Control? control = null)
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Controls.Add(_body);
        var head = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = Padding.Empty };
        var words = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        words.Controls.Add(new Label { Text = title, AutoSize = true, Font = Fluent.BodyStrong(), ForeColor = Fluent.TextPrimary });
        words.Controls.Add(PageView.Caption(text, new Padding(0, 4, 0, 0), 760));
        head.Controls.Add(words);
        if (control is not null) head.Controls.Add(control);
        AddBody(head);
    }

    public void AddBody(Control control) => _body.Controls.Add(control);
}

/// <summary>An on/off switch.</summary>
public sealed class ToggleSwitch : CheckBox
{
    public ToggleSwitch()
    {
        AutoSize = true;
        Margin = new Padding(24, 8, 0, 0);
        Text = "Off";
        CheckedChanged += (_, _) => Text = Checked ? "On" : "Off";
    }
}
