/*
 * Stand-in for SelroNix.Ui's app services (the maker's shell library, not served). The update and
 * licence services are the maker's servers and are not rebuilt: Start checks nothing, and Open
 * hands an address to the system's opener. AppFolders.Root is the app's own folder. The standard
 * menu adds the licence entry and a Settings entry that shows the app's settings cards.
 */
using System.Diagnostics;

namespace SelroNix.Ui;

public static class AppFolders
{
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelroNix Learn");
}

public sealed class AppUpdates
{
    private readonly string _name;

    public AppUpdates(Form owner, string name, string slug) => _name = name;

    public bool Entitled { get; set; }

    /// <summary>Shows the version where the update button would be.</summary>
    public void AddTo(HeaderBar header) => header.AddControl(new Label
    {
        Text = _name + " " + Application.ProductVersion.Split('+')[0], AutoSize = true,
        ForeColor = Fluent.TextSecondary, Margin = new Padding(8, 10, 0, 0),
    });

    public void Start() { }

    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false })?.Dispose(); }
        catch { }
    }
}

public sealed class StandardPages
{
    public Control Host { get; set; } = null!;
    public Control? Licence { get; set; }
    public Action? OpenLicence { get; set; }
    public Func<IEnumerable<Control>>? SettingsCards { get; set; }
}

public sealed class StandardMenu
{
    private readonly NavItem _settings;

    private StandardMenu(NavItem licence, NavItem settings)
    {
        Licence = licence;
        _settings = settings;
    }

    public NavItem Licence { get; }

    public bool Contains(NavItem item) => item == Licence || item == _settings;

    public static StandardMenu AddTo(NavRail rail, AppUpdates updates, StandardPages pages)
    {
        var menu = new StandardMenu(rail.Add("\uE77B", "Licence", true, true), rail.Add("\uE713", "Settings", true, false));
        rail.ItemInvoked += item =>
        {
            if (item == menu.Licence) pages.OpenLicence?.Invoke();
            else if (item == menu._settings)
            {
                foreach (var page in pages.Host.Controls.OfType<SettingsPage>().ToList()) { pages.Host.Controls.Remove(page); page.Dispose(); }
                var settings = new SettingsPage(pages.SettingsCards?.Invoke() ?? Enumerable.Empty<Control>());
                pages.Host.Controls.Add(settings);
                settings.BringToFront();
                rail.Select(item);
            }
        };
        return menu;
    }

    private sealed class SettingsPage : PageView
    {
        public SettingsPage(IEnumerable<Control> cards) : base("Settings", "Settings kept on this PC.")
        {
            foreach (var card in cards) Add(card);
        }
    }
}
