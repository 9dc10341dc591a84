using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BloodborneLauncher.Views;

/// <summary>
/// The search behind the sidebar box: looks at every page's own <see cref="SettingRow"/>s,
/// so a result is a setting and a click puts you on it.
/// </summary>
public static class SettingSearch
{
    /// <param name="Name">What the crumb reads, e.g. <c>Settings › Advanced</c>.</param>
    /// <param name="Show">Brings the page up and marks its rows - what a result click does.</param>
    public sealed record Place(string Name, LauncherPage Page, Action Show);

    /// <param name="Snippet">The matching text when it is not the row's own title.</param>
    public sealed record Hit(SettingRow Row, Place Place, string? Snippet, int Score);

    /// <summary>How many results the flyout shows at once.</summary>
    public const int MaxHits = 8;

    public static List<Hit> Find(IEnumerable<Place> places, string query)
    {
        // The query is trimmed first so the whole-query title match is not defeated by stray
        // spaces.
        query = query.Trim();
        string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = new List<Hit>();
        // An empty or all-space query finds nothing rather than matching every row.
        if (words.Length == 0) return hits;

        foreach (Place place in places)
            foreach (SettingRow row in place.Page.SearchRows())
            {
                Hit? hit = Match(row, place, query, words);
                if (hit != null) hits.Add(hit);
            }

        // The ordering is stable, so equal scores keep page order and then row order.
        return hits.OrderByDescending(h => h.Score).Take(MaxHits).ToList();
    }

    /// <summary>
    /// Scores: whole query in the title scores 100 at its start, 80 at a word start, 60 inside a
    /// word; every word in the title scores 50; otherwise 10 per title word, so a two-word query
    /// with one title word scores 20.
    /// </summary>
    private static Hit? Match(SettingRow row, Place place, string query, string[] words)
    {
        string title = row.Title;

        // The whole query, where the title says it.
        int at = title.IndexOf(query, StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
            return new Hit(row, place, null, at == 0 ? 100
                : char.IsLetterOrDigit(title[at - 1]) ? 60 // inside a word - weaker
                : 80);                                     // the start of a word

        // Otherwise each word must be somewhere: title, description, footer, options, section or page.
        string info = row.Info ?? "";
        // A hidden footer is not searched, so rows never match on text the user cannot see.
        string hint = row.Hint.Visibility == Visibility.Visible ? row.Hint.Text : "";
        bool Anywhere(string w) => Has(title, w) || Has(info, w) || Has(hint, w) || Has(row.Choices, w)
                                   || Has(row.Section ?? "", w) || Has(place.Name, w);
        if (!words.All(Anywhere)) return null;

        int inTitle = words.Count(w => Has(title, w));
        if (inTitle == words.Length) return new Hit(row, place, null, 50);

        // The description wins over the footer, and the footer over the options, when several
        // carry the missing words.
        string? snippet = HitOn(info) ?? HitOn(hint) ?? (HitOn(row.Choices) is { } c ? "Options: " + c : null);
        return new Hit(row, place, snippet, 10 + 10 * inTitle);

        // Only text that holds a word the title lacks becomes the snippet, so a snippet always
        // shows something the title cannot explain.
        string? HitOn(string text) => words.Any(w => !Has(title, w) && Has(text, w)) ? text : null;
    }

    private static bool Has(string text, string word) =>
        text.Contains(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every element inside <paramref name="root"/>, in the order they appear.</summary>
    public static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            // SettingRows and Frames are returned but not walked into.
            if (child is SettingRow or Frame) continue;
            foreach (DependencyObject found in Descendants(child))
                yield return found;
        }
    }

    /// <summary>One result: the setting's name, then where it is.</summary>
    public static Border View(Hit hit)
    {
        var title = new TextBlock
        {
            Text = hit.Row.Title, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        var breadcrumb = new TextBlock
        {
            Text = hit.Row.Section is { Length: > 0 } s && !hit.Place.Name.EndsWith(s, StringComparison.Ordinal)
                ? hit.Place.Name + " › " + s : hit.Place.Name,
            FontSize = 11, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        breadcrumb.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");

        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition());
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(title);
        Grid.SetColumn(breadcrumb, 1);
        top.Children.Add(breadcrumb);

        var lines = new StackPanel();
        lines.Children.Add(top);

        if (hit.Snippet is { Length: > 0 } snippet)
        {
            var snippetText = new TextBlock
            {
                Text = snippet.ReplaceLineEndings(" "), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0)
            };
            snippetText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
            lines.Children.Add(snippetText);
        }

        return new Border
        {
            Child = lines, Tag = hit, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6),
            Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand
        };
    }

    public static TextBlock Nothing(string query)
    {
        TextBlock text = LauncherPage.Text("No setting matches \"" + query.Trim() + "\".", "Faint");
        text.Margin = new Thickness(10, 7, 10, 7);
        return text;
    }
}
