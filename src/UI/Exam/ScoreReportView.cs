/*
 * Builds the results page as one auto-sized column: a title, an exam line, the score row with its
 * verdict, a bar per tested domain, a list of untested domains and a closing note. SaveHtml is
 * separate and static. It asks for a file name and writes the same figures as a standalone HTML
 * page with inline styles and simple bars. Both read only the ScoreReport, and the constructor
 * lays everything out once without keeping a reference to it.
 */
using SyteNor.Core;

namespace SyteNor.UI.Exam;

using Ui = SelroNix.Ui;

/// Score report card: scaled score, pass/fail against the pass mark, per-domain bars
/// for the domains tested, and a printable HTML save.
internal sealed class ScoreReportView : Panel
{
    public ScoreReportView(ScoreReport report, IReadOnlyList<DomainDefinition>? domains = null)
    {
        Dock = DockStyle.Fill;
        AutoScroll = true;
        BackColor = ExamColors.Page;
        Ui.FluentInput.DarkScrollBars(this);
        var column = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Location = new Point(56, 32),
            BackColor = ExamColors.Page,
        };
        Controls.Add(column);
        // This local helper appends to the single column, which stacks controls top to bottom in
        // call order.
        void Add(Control c) => column.Controls.Add(c);

        Add(new Label
        {
            Text = "Score report",
            AutoSize = true,
            Font = ExamColors.Body(18f, FontStyle.Bold),
            ForeColor = ExamColors.AccentDark,
            Margin = new Padding(0, 0, 0, 4),
        });
        Add(new Label
        {
            AutoSize = true,
            Font = ExamColors.Body(10.5f),
            ForeColor = ExamColors.Muted,
            Margin = new Padding(0, 0, 0, 18),
            Text = report.ExamName
                + (report.Sample ? " (free sample)" : report.Mode == "practice" ? " (practice)" : "")
                + $" · {report.Candidate} · {report.FinishedUtc.ToLocalTime():d MMMM yyyy HH:mm}"
                + $" · {Minutes(report.SecondsUsed)}"
                + (report.State == "Expired" ? " · time ran out" : ""),
        });

        var scoreRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = ExamColors.Page, Margin = new Padding(0, 0, 0, 20) };
        scoreRow.Controls.Add(new Label
        {
            Text = report.Scaled.ToString(),
            AutoSize = true,
            Font = ExamColors.Body(44f, FontStyle.Bold),
            ForeColor = ExamColors.AccentDark,
            Margin = new Padding(0, 0, 4, 0),
        });
        scoreRow.Controls.Add(new Label
        {
            Text = "/ 1000",
            AutoSize = true,
            Font = ExamColors.Body(14f),
            ForeColor = ExamColors.Muted,
            Margin = new Padding(0, 34, 24, 0),
        });
        scoreRow.Controls.Add(new Label
        {
            Text = report.Passed ? "PASS" : "FAIL",
            AutoSize = true,
            Font = ExamColors.Body(16f, FontStyle.Bold),
            Padding = new Padding(14, 6, 14, 6),
            Margin = new Padding(0, 22, 16, 0),
            BackColor = report.Passed ? ExamColors.CorrectTint : ExamColors.WrongTint,
            ForeColor = report.Passed ? ExamColors.Correct : ExamColors.Danger,
        });
        scoreRow.Controls.Add(new Label
        {
            AutoSize = true,
            Font = ExamColors.Body(10.5f),
            ForeColor = ExamColors.Muted,
            Margin = new Padding(0, 22, 0, 0),
            Text = $"Pass mark: {report.PassScaled}\n{report.Correct} of {report.Total} correct ({report.RawPercent}%)",
        });
        Add(scoreRow);

        Add(new Label { Text = "How you did in each domain", AutoSize = true, Font = ExamColors.Body(12.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 10) });
        // Domains with no questions in this session get no bar. They are listed by name in one
        // line below instead.
        var reported = report.Domains.Where(d => d.Total > 0).ToList();
        foreach (DomainScore score in reported) Add(new DomainBar(score));
        if (report.Domains.Any(d => d.Total == 0))
            Add(new Label { AutoSize = true, ForeColor = ExamColors.Muted, Font = ExamColors.Body(9.5f), Margin = new Padding(0, 6, 0, 0), Text = "Not tested in this session: " + string.Join(", ", report.Domains.Where(d => d.Total == 0).Select(d => d.Name)) + "." });

        Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(820, 0),
            ForeColor = ExamColors.Muted,
            Font = ExamColors.Body(9.5f),
            Margin = new Padding(0, 18, 0, 0),
            Text = "Scores are scaled from 0 to 1000; the pass mark corresponds to the exam's pass percentage. " +
                   "This is a practice score from SelroNix's own questions - a guide to how ready you are, " +
                   "not a prediction of the real exam. Choose Review answers to go through every question with its explanation.",
        });
    }

    /// <summary>
    /// 125 gives "2 min 05 s" and 60 gives "1 min 00 s". Anything under a minute is plain seconds,
    /// such as "45 seconds".
    /// </summary>
    private static string Minutes(int seconds) => seconds >= 60 ? $"{seconds / 60} min {seconds % 60:00} s" : $"{seconds} seconds";

    /// Saves a self-contained, printable HTML report (Ctrl+P in the browser -> PDF).
    public static void SaveHtml(IWin32Window owner, ScoreReport report)
    {
        // The default file name is the exam code followed by the local finish time in
        // year-month-day hour-minute form.
        using var dialog = new SaveFileDialog { Filter = "Web page (*.html)|*.html", FileName = $"SelroNix Learn {report.ExamCode} {report.FinishedUtc.ToLocalTime():yyyy-MM-dd HHmm}.html" };
        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        // Text from the report is HTML-encoded before insertion, while numbers go in as they are.
        string Encode(string s) => System.Net.WebUtility.HtmlEncode(s);
        var page = new System.Text.StringBuilder();
        page.Append("<!doctype html><html><head><meta charset='utf-8'><title>Score report</title><style>" +
                    "body{font-family:Segoe UI,Arial,sans-serif;max-width:760px;margin:40px auto;color:#1A1A1A}" +
                    "h1{color:#0F766E}.big{font-size:48px;font-weight:800;color:#0F766E}" +
                    ".bar{height:10px;background:#EEE;border-radius:5px}.bar span{display:block;height:10px;background:#0D9488;border-radius:5px}" +
                    "td{padding:6px 10px 6px 0;vertical-align:middle}</style></head><body>");
        page.Append($"<h1>Score report</h1><p>{Encode(report.ExamName)}{(report.Sample ? " (free sample)" : report.Mode == "practice" ? " (practice)" : "")}<br>{Encode(report.Candidate)} &middot; {report.FinishedUtc.ToLocalTime():d MMMM yyyy HH:mm}</p>");
        page.Append($"<p><span class='big'>{report.Scaled}</span> / 1000 &nbsp; <strong style='color:{(report.Passed ? "#0F7B0F" : "#C42B1C")}'>{(report.Passed ? "PASS" : "FAIL")}</strong> &nbsp; (pass mark {report.PassScaled}; {report.Correct} of {report.Total} correct)</p>");
        page.Append("<table>");
        // This uses the same filter as the on-screen bars. Each domain's Percent becomes the CSS
        // width of the filled span, so a value from 0 to 100 fills the bar proportionally.
        foreach (var score in report.Domains.Where(d => d.Total > 0))
            page.Append($"<tr><td>{Encode(score.Name)}</td><td style='width:220px'><div class='bar'><span style='width:{score.Percent}%'></span></div></td><td>{Encode(score.Rating)}</td><td>{score.Correct}/{score.Total}</td></tr>");
        page.Append("</table><p style='color:#5D5D5D;font-size:13px'>SelroNix Learn practice score - SelroNix's own questions, not affiliated with the certification body.</p></body></html>");
        // The file is written with the framework's default UTF-8 encoding, matching the page's
        // meta charset. Any I/O exception from the write reaches the caller.
        File.WriteAllText(dialog.FileName, page.ToString());
    }
}
