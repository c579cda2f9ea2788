/*
 * A single static palette and font helper that the exam controls read their colours and body font
 * from.
 */
using static SelroNix.Ui.Fluent;

namespace SyteNor.UI.Exam;

/// <summary>
///     Exam palette: SelroNix Learn keeps the brand teal (#0D9488) as its accent — the main
///     entry paints its top bands deep teal with white, canvas is light gray #F3F4F4,
///     correct #0F7B0F / wrong #C42B1C.
/// </summary>
internal static class ExamColors
{
    /// <summary>
    /// Delegates to the imported library's `Body`; the 11.5 default matches `ReadOnlyText`'s
    /// default size.
    /// </summary>
    public static Font Body(float size = 11.5f, FontStyle style = FontStyle.Regular)
        => SelroNix.Ui.Fluent.Body(size, style);

    /// <summary>
    /// Colours for the top bands and the text drawn on them.
    /// </summary>
    public static readonly Color Band = Color.FromArgb(17, 94, 89);
    public static readonly Color BandText = Color.White;
    public static readonly Color BandSubtle = Color.FromArgb(204, 251, 241);

    /// <summary>
    /// `Page` is the white behind answer panels and prose, and `Canvas` is the grey around them.
    /// </summary>
    public static readonly Color Page = Color.White;
    public static readonly Color Canvas = Color.FromArgb(243, 244, 244);
    public static readonly Color Text = Color.FromArgb(26, 26, 26);
    public static readonly Color Muted = Color.FromArgb(93, 93, 93);
    public static readonly Color Line = Color.FromArgb(214, 219, 218);

    /// <summary>
    /// `Accent` outlines the arrow buttons, while `AccentDark` is their text and the link colour
    /// passed to the RTF rendering.
    /// </summary>
    public static readonly Color Accent = Color.FromArgb(13, 148, 136);
    public static readonly Color AccentDark = Color.FromArgb(15, 118, 110);
    public static readonly Color Tint = Color.FromArgb(230, 250, 246);
    public static readonly Color TintStrong = Color.FromArgb(204, 251, 241);
    public static readonly Color Hover = Color.FromArgb(242, 251, 249);
    public static readonly Color Flag = Color.FromArgb(180, 83, 9);
    public static readonly Color Warning = Color.FromArgb(252, 211, 77);
    public static readonly Color Danger = Color.FromArgb(196, 43, 28);

    /// <summary>
    /// Review marks use this green and the two tints as backgrounds for right and wrong rows.
    /// </summary>
    public static readonly Color Correct = Color.FromArgb(15, 123, 15);
    public static readonly Color CorrectTint = Color.FromArgb(234, 247, 234);
    public static readonly Color WrongTint = Color.FromArgb(253, 238, 236);

    /// <summary>Code blocks in rendered prose — shaded, mono-spaced.</summary>
    public static readonly Color CodeBack = Color.FromArgb(238, 242, 241);
}
