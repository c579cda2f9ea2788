/*
 * Creates flat buttons in a dark or light scheme and restyles them between off and on states. Make
 * records the scheme in Tag so that SetOn can reapply the same scheme later, and Style is where
 * every colour is set.
 */
namespace SyteNor.UI.Exam;

/// <summary>Teal navigation buttons that match the player, and the same light
/// "secondary" style used throughout the app shell.</summary>
internal static class ExamButton
{
    public static Button Make(string text, bool light = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 38),
            Padding = new Padding(10, 2, 10, 2),
            FlatStyle = FlatStyle.Flat,
            Font = ExamColors.Body(10.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 8, 0),
            UseVisualStyleBackColor = false,
        };
        Style(button, light, false);
        // SetOn reads this flag back. If other code replaces Tag, the button falls back to the
        // dark scheme.
        button.Tag = light;
        return button;
    }

    /// Single place that knows what the toggle states look like.
    public static void SetOn(Button b, bool on) => Style(b, b.Tag is true, on);

    private static void Style(Button b, bool light, bool on)
    {
        // In both schemes "on" swaps background and text. The hover colour matches the on
        // background, so hovering an on button shows no change.
        if (light)
        {
            b.BackColor = on ? ExamColors.AccentDark : Color.White;
            b.ForeColor = on ? Color.White : ExamColors.AccentDark;
            b.FlatAppearance.BorderColor = ExamColors.Accent;
            b.FlatAppearance.MouseOverBackColor = on ? ExamColors.AccentDark : ExamColors.Hover;
        }
        else
        {
            b.BackColor = on ? Color.White : ExamColors.Band;
            b.ForeColor = on ? ExamColors.Band : Color.White;
            b.FlatAppearance.BorderColor = Color.FromArgb(94, 168, 159);
            b.FlatAppearance.MouseOverBackColor = on ? Color.White : Color.FromArgb(26, 115, 108);
        }
        b.FlatAppearance.BorderSize = 1;
    }
}
