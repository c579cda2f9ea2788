/*
 * Shows one exhibit in a modeless window owned by the exam form, and rebuilds its content at the
 * current width each time the window is shown or resized. Show creates the window and positions it
 * beside its owner. The constructor sizes the window from the diagram when there is one. Fill asks
 * Render for a diagram, table or text view fitted to the space available.
 */
using SyteNor.Core;

namespace SyteNor.UI.Exam;

/// Free-floating window for exhibit material: drag it beside the question instead of
/// fighting a modal dialog. Diagrams scale down to fit the screen so nothing is cut off.
internal sealed class ExhibitWindow : Form
{
    private readonly Panel _body = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ExamColors.Page, Padding = new Padding(18) };
    private readonly Exhibit _exhibit;

    private ExhibitWindow(Exhibit exhibit)
    {
        _exhibit = exhibit;
        Text = "Exhibit: " + exhibit.Title;
        Font = ExamColors.Body(10f);
        BackColor = ExamColors.Page;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        var diagram = exhibit.Diagram;
        // The window is the diagram size plus room for padding and chrome, capped. A 900x600
        // diagram gives 980x720, and a 1200-wide diagram is held to 1100.
        Size = diagram != null
            ? new Size(Math.Min(1100, diagram.Width + 80), Math.Min(820, diagram.Height + 120))
            : new Size(760, 520);
        Controls.Add(_body);
        Resize += (_, _) => Fill();
        Shown += (_, _) => Fill();
        CaptureGuard.Protect(this);
    }

    private void Fill()
    {
        // Old content is removed and disposed first, so each resize leaves exactly one control and
        // releases the previous one.
        foreach (Control c in _body.Controls.Cast<Control>().ToList()) { _body.Controls.Remove(c); c.Dispose(); }
        // The usable width is the client width minus padding and a scroll bar's width, never less
        // than 200.
        var content = Render(_exhibit, Math.Max(200, _body.ClientSize.Width - _body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth));
        content.Location = new Point(_body.Padding.Left, _body.Padding.Top);
        _body.Controls.Add(content);
    }

    public static void Show(Form? owner, Exhibit exhibit)
    {
        var window = new ExhibitWindow(exhibit);
        if (owner != null)
        {
            window.Owner = owner;
            // Manual is needed, or the CenterParent set in the constructor would override
            // Location. With a 1000-wide owner and a 760-wide window the left offset is 120, and
            // it is never less than 40.
            window.StartPosition = FormStartPosition.Manual;
            window.Location = new Point(owner.Left + Math.Max(40, owner.Width / 2 - window.Width / 2), owner.Top + 120);
        }
        window.Show(owner);
    }

    /// Renders exhibit content at a fit-to-width. Diagram and table views scale
    /// themselves down to the width they're given.
    public static Control Render(Exhibit exhibit, int width)
    {
        if (exhibit.Diagram is { } d) { var view = new DiagramView(d); view.FitWidth(width); return view; }
        if (exhibit.Table is { } t) { var view = new TableView(t); view.FitWidth(width); return view; }
        var text = new ReadOnlyText(11f) { Width = width };
        text.SetText(exhibit.Text);
        return text;
    }
}
