/*
 * Makes a `RichTextBox` behave like a wrapping Label. Text, colour, size and strike are stored in
 * fields, and `Apply` turns them into RTF when the handle is created and on each `SetText` after
 * that. `ContentsResized` keeps the height equal to the content. `WndProc` and `OnMouseDown`
 * remove the editing behaviour: no menu, copy, selection or caret. A left click raises Click once,
 * on release, as the base text box raises it.
 */
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// <summary>
///     Exam prose that displays like a Label: it wraps, grows with its content and shows
///     text rendered to RTF by <see cref="RichText" />. A left click raises Click the way a
///     Label's click would.
/// </summary>
internal sealed class ReadOnlyText : RichTextBox
{
    private float _size;
    private string? _text;
    private Color _fore = ExamColors.Text;
    private bool _strike;
    /// <summary>
    /// Holds the last RTF assigned, so an unchanged result skips resetting `Rtf` and avoids another
    /// resize pass.
    /// </summary>
    private string? _applied;

    public ReadOnlyText(float size = 11.5f)
    {
        _size = size;
        ReadOnly = true;
        BorderStyle = BorderStyle.None;
        ScrollBars = RichTextBoxScrollBars.None;
        ShortcutsEnabled = false;
        TabStop = false;          // Tab moves between the choices, not into the prose
        DetectUrls = false;       // the rendering draws links
        BackColor = ExamColors.Page;
        // Shows the arrow pointer rather than a text I-beam, as a Label would.
        Cursor = Cursors.Default;
        WordWrap = true;
        Margin = Padding.Empty;
        // Grow with the text so every prose row can be told its real height.
        ContentsResized += (_, e) => Height = Math.Max(12, e.NewRectangle.Height + 4);
        // A selection would give a screen reader a caret to follow, so none is allowed.
        SelectionChanged += (_, _) => { if (SelectionLength > 0) Select(0, 0); };
        // The markup is applied once the handle exists.
        HandleCreated += (_, _) => Apply();
    }

    /// <summary>
    ///     Plain text or Markdown lite. <paramref name="strike" /> strikes through the whole text
    ///     (for eliminated options). The accessible name is the plain text.
    /// </summary>
    public void SetText(string? text, Color? fore = null, float? size = null, bool? strike = null)
    {
        _text = text;
        // A null argument keeps the earlier value, so `SetText(text)` alone keeps the colour, size
        // and strike set before.
        if (fore != null) _fore = fore.Value;
        if (size != null) _size = size.Value;
        if (strike != null) _strike = strike.Value;
        // Before the handle exists the values are only stored; the `HandleCreated` handler applies
        // them.
        if (IsHandleCreated) Apply();
    }

    private void Apply()
    {
        // The font family comes from the palette's body font so prose matches the other exam text.
        var rtf = RichText.ToRtf(_text, ExamColors.Body().FontFamily.Name, _size,
            _fore, ExamColors.CodeBack, ExamColors.AccentDark, _strike);
        if (rtf == _applied) return;
        _applied = rtf;
        Rtf = rtf;
        // Screen readers get the text without markup.
        AccessibleName = RichText.Plain(_text);
    }

    // No context menu, no copy and no double-click selection; the caret is hidden on focus.
    private const int WmContextMenu = 0x007B;
    private const int WmCopy = 0x0301;
    private const int WmSetFocus = 0x0007;
    private const int WmLButtonDblClk = 0x0203;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool HideCaret(IntPtr hWnd);

    protected override void WndProc(ref Message m)
    {
        // Returning before `base.WndProc` swallows the message entirely.
        if (m.Msg is WmContextMenu or WmLButtonDblClk or WmCopy) return;
        base.WndProc(ref m);
        // Hide the caret whenever the control gets focus; user32 is only there on Windows.
        if (m.Msg == WmSetFocus && Environment.OSVersion.Platform == PlatformID.Win32NT) HideCaret(Handle);
    }

    // Click-through: focus goes to the parent, and the base raises Click when a left click ends.
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Focus is handed to the parent first, so the prose never keeps focus.
        Parent?.Focus();
        base.OnMouseDown(e);
    }
}
