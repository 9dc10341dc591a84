using System.Windows.Controls;
using System.Windows.Navigation;
using BloodborneLauncher.Core;

namespace BloodborneLauncher.Views;

// The sections folded into one page behind a segmented bar of its own.
// Cheats drops out where it is not supported: it would open and never
// offer anything, which is a button that can only ever say no.
public sealed class MorePage : LauncherPage
{
    /// <summary>
    /// This is filtered once, when the type is first used. Indexes into Sections are tab positions,
    /// so cheats being dropped shifts the later tabs down by one.
    /// </summary>
    private static readonly (string Key, string Title, Type Page)[] Sections = new[]
    {
        ("mods", "Mods", typeof(ModsPage)),
        ("cheats", "Cheats", typeof(CheatsPage)),
        ("engine", "Engine", typeof(EnginePage)),
        ("output", "Log", typeof(OutputPage)),
    }.Where(s => s.Item1 != "cheats" || CheatsPage.Supported).ToArray();

    private readonly Dictionary<Type, LauncherPage> _pages = new();
    /// <summary>
    /// Focusable is false, so keyboard focus lands on the hosted page and not on the frame around
    /// it.
    /// </summary>
    private readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden, Focusable = false };
    private readonly Segmented _tabs;
    private int _current = -1;

    public MorePage() : base("More", "")
    {
        _tabs = new Segmented(Sections.Select(s => new Choice(s.Title, s.Key)).ToArray())
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            // Fit the given tabs: four on a full build, three with cheats
            // unsupported.
            Width = Sections.Length * 104,
            Margin = new System.Windows.Thickness(0, 6, 0, 2),
        };
        _tabs.Changed += Open;

        // The frame keeps no history, so going back leaves this page
        // rather than stepping through the tabs.
        _frame.Navigated += (_, _) =>
        {
            while (_frame.CanGoBack)
            {
                _frame.RemoveBackEntry();
            }
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.Children.Add(_tabs);
        Grid.SetRow(_frame, 1);
        grid.Children.Add(_frame);
        Content = grid;

        // The first tab opens at construction, which means its page is always built along with
        // this one.
        Open(0);
    }

    public void ShowSection(string key)
    {
        var index = Array.FindIndex(Sections, s => s.Key == key);
        if (index >= 0)
        {
            Open(index);
        }
    }

    public IEnumerable<string> SectionKeys => Sections.Select(s => s.Key);

    // A tab's page is built when its key is asked for, whether or not the
    // tab has been shown.
    public void MakeSection(string key)
    {
        var index = Array.FindIndex(Sections, s => s.Key == key);
        if (index >= 0)
        {
            PageOf(Sections[index].Page);
        }
    }

    // (key, title, page) for the tabs that have been built already and
    // only those: rather than going around "Sections" with "PageOf",
    // which builds.
    public IEnumerable<(string Key, string Title, LauncherPage Page)> MadeSectionPages() =>
        Sections.Where(s => _pages.ContainsKey(s.Page)).Select(s => (s.Key, s.Title, _pages[s.Page]));

    private LauncherPage PageOf(Type type)
    {
        if (!_pages.TryGetValue(type, out var page))
        {
            // Each section type must have a public parameterless constructor. One instance per
            // type is kept for the life of this page, so state survives switching tabs.
            _pages[type] = page = (LauncherPage)Activator.CreateInstance(type)!;
        }
        return page;
    }

    private void Open(int index)
    {
        // notify: false keeps Changed from calling Open again.
        _tabs.Select(index, notify: false);
        var page = PageOf(Sections[index].Page);
        // Navigating to the page already shown is skipped, but OnShown still runs so the section
        // refreshes.
        if (_current != index)
        {
            _frame.Navigate(page);
        }
        _current = index;
        page.OnShown();
    }

    public override void OnShown()
    {
        // Only the page already built is refreshed here; this never builds one.
        if (_current >= 0 && _pages.TryGetValue(Sections[_current].Page, out var page))
        {
            page.OnShown();
        }
    }
}
