/*
 * A Panel that paints an answer option's frame, focus cue, indicator and letter itself, and hosts
 * a wrapping text box that fills the area inside its padding. Left clicks, Enter and Space go
 * through Clicked, which raises Chosen, and right clicks on the panel or the text raise
 * StrikeToggled. The row never sets Selected or Struck itself, so its owner must do that in answer
 * to these events. Setting Selected, Struck or Verdict runs Restyle, which recolours the
 * background and text and then invalidates the panel so OnPaint redraws. Height follows the text:
 * FitWidth sets it once, and ContentsResized keeps it in step afterwards.
 */
using System.Drawing.Drawing2D;
using SelroNix.Ui;
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// <summary>
/// One answer option: text opposite an indicator (radio for a single answer,
/// checkbox for several), with a strike-through that can be toggled. The text is a
/// read-only text box that wraps and reports its height, so a long answer grows.
/// </summary>
internal sealed class OptionRow : Panel
{
    private readonly ReadOnlyText _text;
    private readonly bool _multiple;
    private bool _selected;
    private bool _hover;
    private bool _struck;
    private bool _readOnly;
    private OptionVerdict _verdict;

    public OptionRow(Choice option, bool multiple)
    {
        Option = option;
        _multiple = multiple;
        // The panel paints several shapes on every repaint, and double buffering keeps those
        // repaints from flickering.
        DoubleBuffered = true;
        TabStop = true;
        // A Panel can't take focus by default; the row needs it for Enter, Space and its focus cue.
        SetStyle(ControlStyles.Selectable, true);
        Margin = new Padding(0, 0, 0, 8);
        // Left padding holds the indicator; right padding keeps text off the edge.
        Padding = new Padding(64, 10, 14, 10);
        BackColor = ExamColors.Page;
        Cursor = Cursors.Hand;

        _text = new ReadOnlyText(11.5f);
        _text.SetText(option.Text);
        _text.BackColor = ExamColors.Page;
        _text.Cursor = Cursors.Hand;
        _text.Dock = DockStyle.Top;
        // The text box covers most of the row, so its clicks and mouse moves are forwarded here,
        // or clicking the words would do nothing.
        _text.Click += (_, _) => Clicked();
        _text.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) StrikeToggled?.Invoke();
        };
        _text.MouseEnter += (_, _) => Hover(true);
        _text.MouseLeave += (_, _) => Hover(false);
        _text.ContentsResized += TextResized;

        Controls.Add(_text);
        AccessibleRole = multiple ? AccessibleRole.CheckButton : AccessibleRole.RadioButton;
        AccessibleName = option.Id + ". " + option.Text;
    }

    public Choice Option { get; }

    /// <summary>Selection was chosen (click or keyboard).</summary>
    public event Action? Chosen;

    /// <summary>The strike-through was toggled.</summary>
    public event Action? StrikeToggled;

    public bool Selected
    {
        get => _selected;
        set { _selected = value; Restyle(); }
    }

    public bool Struck
    {
        get => _struck;
        set { _struck = value; Restyle(); }
    }

    public OptionVerdict Verdict
    {
        get => _verdict;
        set { _verdict = value; Restyle(); }
    }

    public bool ReadOnlyAnswer
    {
        set
        {
            _readOnly = value;
            // Only clicks and hover are blocked when read-only; right clicks still raise
            // StrikeToggled.
            Cursor = _text.Cursor = value ? Cursors.Default : Cursors.Hand;
        }
    }

    /// <summary>
    /// Width is given by the container; height follows the measured text so a wrapped
    /// option is fully visible.
    /// </summary>
    public void FitWidth(int width)
    {
        Width = width;
        // The text gets the width minus both horizontal paddings (64 + 14). FitWidth(600) gives a
        // 522-wide text box; if it then measures 40 high, the row becomes 60 high (10 above, 10
        // below).
        _text.Width = width - Padding.Horizontal;
        Height = _text.Height + Padding.Vertical;
    }

    private void Clicked()
    {
        if (_readOnly) return;
        Focus();
        Chosen?.Invoke();
    }

    private void Hover(bool on)
    {
        // Hover never highlights a read-only row.
        _hover = on && !_readOnly;
        Restyle();
    }

    private void Restyle()
    {
        // A review verdict outranks selection, and selection outranks hover, so a selected option
        // marked Wrong shows the wrong tint.
        var back = _verdict switch
        {
            OptionVerdict.Key => ExamColors.CorrectTint,
            OptionVerdict.Wrong => ExamColors.WrongTint,
            _ => _selected ? ExamColors.Tint : _hover ? ExamColors.Hover : ExamColors.Page,
        };
        // Colours are assigned only when they change, which avoids redundant redraws of the text
        // box.
        if (BackColor != back) BackColor = back;
        if (_text.BackColor != back) _text.BackColor = back;

        // The text is set again on each restyle so its colour and strike-through follow _struck;
        // struck options turn grey.
        _text.SetText(
            Option.Text,
            _struck ? Color.FromArgb(154, 154, 154) : ExamColors.Text,
            null,
            _struck);
        Invalidate();
    }

    /// <summary>
    /// Wrapping can change the text's height after FitWidth, so the row resizes to keep the whole
    /// answer visible.
    /// </summary>
    private void TextResized(object? sender, ContentsResizedEventArgs e) => Height = _text.Height + Padding.Vertical;

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Hover(true); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Hover(false); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Right) StrikeToggled?.Invoke();
        else if (e.Button == MouseButtons.Left) Clicked();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space)
        {
            Clicked();
            // Marking the key handled stops Enter or Space from being processed further.
            e.Handled = true;
        }
    }

    /// <summary>
    /// The dotted focus cue exists only in OnPaint, so a focus change must force a repaint.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // Drawn: the frame, the focus cue, the selection mark and the option's letter.
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var frame = _verdict switch
        {
            OptionVerdict.Key => ExamColors.Correct,
            OptionVerdict.Wrong => ExamColors.Danger,
            _ => _selected ? ExamColors.Accent : ExamColors.Line,
        };
        // The frame is 2 px thick when the option is selected or has a verdict, and 1 px
        // otherwise.
        using (var pen = new Pen(frame, (_selected || _verdict != OptionVerdict.None) ? 2f : 1f))
        using (var round = new RectangleF(1, 1, Width - 3, Height - 3).RoundedRect(6))
            g.DrawPath(pen, round);

        if (Focused)
        {
            using var pen = new Pen(ExamColors.AccentDark, 1f) { DashStyle = DashStyle.Dot };
            // The focus rectangle sits 4 px inside the edge, within the rounded frame.
            g.DrawRectangle(pen, 4, 4, Width - 9, Height - 9);
        }

        // The indicator: radio for one, check for several.
        var box = new RectangleF(16, Padding.Top + 3, 18, 18);
        using (var pen = new Pen(_selected ? ExamColors.Accent : Color.FromArgb(122, 122, 122), 1.6f))
        {
            if (_multiple)
            {
                using var square = box.RoundedRect(3);
                if (_selected)
                {
                    using var fill = new SolidBrush(ExamColors.Accent);
                    g.FillPath(fill, square);
                }
                g.DrawPath(pen, square);
                if (_selected)
                {
                    using var tick = new Pen(Color.White, 2.2f);
                    g.DrawLines(tick,
                    [
                        new PointF(box.X + 4, box.Y + 9.5f),
                        new PointF(box.X + 7.5f, box.Y + 13),
                        new PointF(box.X + 14, box.Y + 5),
                    ]);
                }
            }
            else
            {
                g.DrawEllipse(pen, box);
                if (_selected)
                {
                    using var dot = new SolidBrush(ExamColors.Accent);
                    // The 9 px dot at offset 4.5 is centred in the 18 px circle (4.5 + 9 + 4.5 =
                    // 18).
                    g.FillEllipse(dot, box.X + 4.5f, box.Y + 4.5f, 9, 9);
                }
            }
        }

        // The "a"/"b" identifier sits to the left of the text box, aligned with its
        // first line.
        using var letter = ExamColors.Body(11.5f, FontStyle.Bold);
        // The letter starts at x 40, between the indicator's right edge (34) and the text (64),
        // and is greyed with the text when struck.
        TextRenderer.DrawText(e.Graphics,
            Option.Id + ".",
            letter,
            new Point(40, Padding.Top),
            _struck ? Color.FromArgb(154, 154, 154) : ExamColors.Text);
    }
}
