/*
 * Keeps the one local setting, whether exams fill the screen, as JSON in the app's folder, and
 * holds the helpers the pages share: glyph strings, a wrapping label factory, date and money
 * formatting, and opening a web page. Loading falls back to defaults on any failure, and saving
 * ignores errors, so neither can stop the app.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using SelroNix.Ui;
using SyteNor.Api;
namespace SyteNor.UI;

/// <summary>Settings kept on this PC only.</summary>
internal sealed class AppSettings
{
    /// <summary>Sit exams in a full-screen, kiosk-style window - the test-centre feel.</summary>
    public bool FullScreenExam { get; set; } = true;

    private static string FilePath => Path.Combine(AppFolders.Root, "settings.json");

    public static AppSettings Load()
    {
        // A missing or unreadable file throws into the catch, and a file holding JSON null gives
        // null; both fall back to a new instance. A property missing from the file keeps its
        // default, so FullScreenExam stays true.
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        try
        {
            // The folder is created first because WriteAllText does not create missing
            // directories; any write failure is dropped and the setting lasts only for this run.
            Directory.CreateDirectory(AppFolders.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}

internal static class Ui
{
    /// <summary>The glyph for the "Exams" section.</summary>
    public static readonly string ExamGlyph = char.ConvertFromUtf32(0xE7BE);

    /// <summary>
    /// Each glyph is a one-character string built from a code point and shown as icon text by the
    /// pages.
    /// </summary>
    public static readonly string PlayGlyph = char.ConvertFromUtf32(0xE768);
    public static readonly string PracticeGlyph = char.ConvertFromUtf32(0xE70F);
    public static readonly string ResumeGlyph = char.ConvertFromUtf32(0xE7A7);
    public static readonly string AccountGlyph = char.ConvertFromUtf32(0xE77B);
    public static readonly string PcGlyph = char.ConvertFromUtf32(0xE7F8);
    public static readonly string SignOutGlyph = char.ConvertFromUtf32(0xF3B1);
    public static readonly string WebGlyph = char.ConvertFromUtf32(0xE774);
    public static readonly string ScreenGlyph = char.ConvertFromUtf32(0xE740);

    /// <summary>Secondary text that carries its own width - so it wraps rather than running off the window.</summary>
    public static Label Text(string text, bool secondary = true, int width = 820) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(width, 0),
        Font = Fluent.Body(),
        BackColor = Color.Transparent,
        ForeColor = secondary ? Fluent.TextSecondary : Fluent.TextPrimary,
        Margin = new Padding(0, 0, 0, 6)
    };

    // Dates are stored in UTC; shown in the customer's own time zone.
    public static string Date(DateTime utc) => utc.ToLocalTime().ToString("d MMM yyyy");
    /// <summary>
    /// Same as Date with 24-hour time added; month names follow the current culture.
    /// </summary>
    public static string DateTimeText(DateTime utc) => utc.ToLocalTime().ToString("d MMM yyyy HH:mm");
    /// <summary>
    /// Groups with commas under the invariant culture, then turns them into spaces: 1234.5 becomes
    /// "1,234.50", then "R1 234.50".
    /// </summary>
    public static string Rand(decimal amount) => "R" + amount.ToString("#,##0.00", CultureInfo.InvariantCulture).Replace(",", " ");

    /// <summary>Opens a page on this site in the customer's own browser.</summary>
    public static void Open(string url) => AppUpdates.Open(url);
}
