/*
 * Shows a case study as a title bar, a wrapping row of tab buttons and a scrolling body that holds
 * one tab at a time. Each tab click, and each resize, clears the body and renders the chosen tab
 * again at the body's current width, highlighting the matching button.
 */
using SelroNix.Ui;
using SyteNor.Core;

namespace SyteNor.UI.Exam;

internal sealed class CaseStudyPanel : Panel
{
    private readonly CaseStudy _cs;
    private readonly FlowLayoutPanel _tabs;
    private readonly Panel _body;
    private int _current;

    public CaseStudyPanel(CaseStudy cs)
    {
        BackColor = ExamColors.Page;
        _cs = cs;
        var title = new Label
        {
            Text = "Case study: " + cs.Title, Dock = DockStyle.Top, Height = 40,
            Font = ExamColors.Body(12.5f, FontStyle.Bold), ForeColor = ExamColors.AccentDark,
            BackColor = ExamColors.Canvas, Padding = new Padding(14, 12, 0, 0),
        };
        _tabs = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = ExamColors.Canvas,
                                      Padding = new Padding(12, 10, 12, 0), WrapContents = true };
        _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ExamColors.Page,
                            Padding = new Padding(20, 16, 20, 20) };
        // The last control added docks first, so the title sits on top, the tabs go under it and
        // the body fills the rest.
        Controls.Add(_body); Controls.Add(_tabs); Controls.Add(title);

        for (int i = 0; i < cs.Tabs.Count; i++)
        {
            // A per-iteration copy, because the loop variable is shared and each click lambda
            // needs its own index.
            int index = i;
            var button = ExamButton.Make(cs.Tabs[i].Title, light: true);
            button.Margin = new Padding(0, 0, 6, 8);
            button.Click += (_, _) => ShowTab(index);
            _tabs.Controls.Add(button);
        }
        // Resizing re-renders the current tab so its content wraps to the new width.
        Resize += (_, _) => ShowTab(_current);
        FluentInput.DarkScrollBars(_body);
        ShowTab(0);
    }

    private void ShowTab(int index)
    {
        // With no tabs, nothing is shown and _current stays 0.
        if (_cs.Tabs.Count == 0) return;
        _current = index;
        // Assumes the tab buttons are the only controls in the row, in tab order.
        for (int i = 0; i < _tabs.Controls.Count; i++) ExamButton.SetOn((Button)_tabs.Controls[i], i == index);
        _body.SuspendLayout();
        // Copied to a list first, since removing controls while enumerating the collection would
        // change it mid-loop; old content is disposed.
        foreach (var old in _body.Controls.Cast<Control>().ToList())
        {
            _body.Controls.Remove(old);
            old.Dispose();
        }
        // Scroll-bar room is always reserved, with a floor of 200 pixels.
        int width = Math.Max(200, _body.ClientSize.Width - _body.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
        var content = ExhibitWindow.Render(_cs.Tabs[index], width);
        content.Location = new Point(_body.Padding.Left, _body.Padding.Top);
        _body.Controls.Add(content);
        _body.ResumeLayout();
    }
}
