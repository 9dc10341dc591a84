using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

/// Type-to-filter for the launcher's combo boxes.
///
/// Typing on a closed long combo opens it and the typed text goes to the filter box; on an open one the filter takes
/// what follows. Short lists keep the plain dropdown with the combo's own text search. Only when the list is long
/// (FilterFrom) does the combo get a filter box injected at the top of its own dropdown, once per combo.
public static class ComboSearch
{
    public const int FilterFrom = 9; // shorter lists keep the plain dropdown

    public static void Attach(ComboBox box)
    {
        // Editable combos keep their own text entry; a combo already in the table is attached once
        // only, so handlers aren't doubled.
        if (box.IsEditable || States.TryGetValue(box, out _)) return;

        States.Add(box, new State());
        box.IsTextSearchEnabled = true;
        box.GotKeyboardFocus += (_, _) => Label(box);
        box.DropDownOpened   += (_, _) => Opened(box);
        box.DropDownClosed   += (_, _) => Closed(box);
        box.PreviewTextInput += (_, e) => Typed(box, e);
    }

    /// <summary>
    /// The item count is read at each event, so a list that grows past FilterFrom gets the filter
    /// from its next opening.
    /// </summary>
    static bool Long(ComboBox box) => box.Items.Count >= FilterFrom;

    // So TextSearch finds an item by the text of its content, whatever that content is.
    static void Label(ComboBox box)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            // Only items without their own search text get one, so set values are left as they
            // are.
            if (string.IsNullOrEmpty(TextSearch.GetText(item))) TextSearch.SetText(item, Text(item));
        }
    }

    static string Text(ComboBoxItem item) => item.Content as string ?? item.Content?.ToString() ?? "";

    // On a long list, typed letters go to the filter: they open a closed dropdown, or are appended to the filter of an open one.
    static void Typed(ComboBox box, TextCompositionEventArgs e)
    {
        if (!Long(box) || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0])) return;

        var state = States.GetValue(box, _ => new State());
        // Letters typed into the filter bubble up to the combo; returning here lets them reach the
        // box unhandled.
        if (state.Filter is not null && ReferenceEquals(e.OriginalSource, state.Filter)) return; // typed into the filter itself
        if (state.Filter is not null && state.Filter.IsKeyboardFocusWithin) return;             // the filter takes its own words

        e.Handled = true; // the letter goes to the filter, not the combo's own text search

        if (!box.IsDropDownOpen)
        {
            // The dropdown isn't open yet, so the letter waits in Pending and goes into the filter
            // when Opened runs.
            state.Pending += e.Text;
            box.IsDropDownOpen = true;
            return;
        }

        if (state.Filter is null) return; // no filter could be injected: nothing to type into
        state.Filter.Text += e.Text;
        FocusFilter(state.Filter);
    }

    static void Opened(ComboBox box)
    {
        Label(box);
        var state = States.GetValue(box, _ => new State());

        if (!Long(box)) { state.Pending = ""; return; }

        // Injected is set before the attempt, so a template that can't take a filter is tried once
        // only and stays plain.
        if (!state.Injected) { state.Injected = true; state.Filter = Inject(box); }
        if (state.Filter is null) { state.Pending = ""; return; }

        var filter = state.Filter;
        // Setting the text may already run Apply through TextChanged; the explicit call covers an
        // unchanged text, which fires no event.
        filter.Text = state.Pending;
        state.Pending = "";
        Apply(box, filter.Text);

        // After the popup has created its content; not while it's off-screen.
        box.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => { if (box.IsDropDownOpen) FocusFilter(filter); });
    }

    static void Closed(ComboBox box)
    {
        if (!States.TryGetValue(box, out var state)) return;
        state.Pending = "";
        // Collapsed items would stay hidden at the next opening; clearing shows them all again.
        if (state.Filter is not null && state.Filter.Text.Length > 0) state.Filter.Text = ""; // items back in place
        Apply(box, "");
    }

    // With the caret at the end, so further typing appends.
    static void FocusFilter(TextBox filter)
    {
        filter.Focus();
        Keyboard.Focus(filter);
        filter.CaretIndex = filter.Text.Length;
    }

    static void Apply(ComboBox box, string text)
    {
        // Every word has to occur somewhere in the label, in any order and case: "ha bl" matches
        // "Blade Hall". An empty text shows all items.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            var label = Text(item);
            bool hit = words.All(w => label.Contains(w, StringComparison.OrdinalIgnoreCase));
            item.Visibility = hit ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Collapsed or disabled rows can't be picked by Enter or reached by Down.
    /// </summary>
    static ComboBoxItem? FirstShown(ComboBox box) =>
        box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Visibility == Visibility.Visible && i.IsEnabled);

    /// The filter goes above the dropdown's list: the list's ScrollViewer (or, without one, its ItemsPresenter) is taken out of
    /// its parent and put, together with the filter, into a DockPanel that takes its place. A parent that isn't a Decorator,
    /// Panel or ContentControl leaves the plain dropdown.
    static TextBox? Inject(ComboBox box)
    {
        box.ApplyTemplate();
        // Without the popup or its child, null leaves the plain dropdown.
        if (box.Template?.FindName("PART_Popup", box) is not Popup { Child: { } root }) return null;
        if ((Find<ScrollViewer>(root) as FrameworkElement ?? Find<ItemsPresenter>(root)) is not { } scroller) return null;

        var filter = new TextBox {
            PlaceholderText = "Type to filter",
            PlaceholderEnabled = true,
            ClearButtonEnabled = true,
            Icon = new SymbolIcon { Symbol = SymbolRegular.Search24 },
            Margin = new Thickness(6, 6, 6, 4),
            MinHeight = 0,
            Padding = new Thickness(8, 5, 8, 5)   // room around the text, its icon and clear button
        };
        DockPanel.SetDock(filter, Dock.Top);

        var holder = new DockPanel { LastChildFill = true };
        DependencyObject? parent = LogicalTreeHelper.GetParent(scroller) ?? VisualTreeHelper.GetParent(scroller);
        // The child is cleared first because the scroller can't join the holder while it still has
        // a parent.
        if (parent is Decorator deco) { deco.Child = null; holder.Children.Add(filter); holder.Children.Add(scroller); deco.Child = holder; }
        else if (parent is Panel panel)
        {
            int at = panel.Children.IndexOf(scroller);
            // The scroller is in the panel's logical or visual parent chain but not among its
            // children, so it can't be moved.
            if (at < 0) return null;
            panel.Children.RemoveAt(at);
            // The holder takes the list's grid placement and margin, so it sits where the list did.
            foreach (var layout in new[] { Grid.RowProperty, Grid.ColumnProperty, Grid.RowSpanProperty, Grid.ColumnSpanProperty }) holder.SetValue(layout, scroller.GetValue(layout));
            holder.Margin = scroller.Margin;
            // The margin moves to the holder, so it isn't applied twice.
            scroller.Margin = new Thickness(0);
            holder.Children.Add(filter); holder.Children.Add(scroller);
            panel.Children.Insert(at, holder);
        }
        else if (parent is ContentControl ch && ReferenceEquals(ch.Content, scroller)) { ch.Content = null; holder.Children.Add(filter); holder.Children.Add(scroller); ch.Content = holder; }
        else return null; // a wrapper we don't know how to take the list out of: plain dropdown, no filter

        filter.TextChanged += (_, _) => Apply(box, filter.Text);
        filter.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // With a filter set, picks the first shown row; the dropdown closes either way
                    if (filter.Text.Trim().Length > 0 && FirstShown(box) is { } hit) box.SelectedItem = hit;
                    box.IsDropDownOpen = false;
                    e.Handled = true;
                    break;
                case Key.Down:
                    if (FirstShown(box) is { } row) { row.Focus(); row.BringIntoView(); }
                    e.Handled = true;
                    break;
                case Key.Escape:
                    // A filter that's set, clears (the dropdown stays); an empty one falls through to close the dropdown
                    if (filter.Text.Length > 0) { filter.Text = ""; e.Handled = true; }
                    break;
            }
        };
        return filter;
    }

    // Depth-first by element type, the element itself first, then its logical children, then its visual children.
    static T? Find<T>(DependencyObject root) where T : DependencyObject
    {
        // The root itself is tested first, so a popup child that is itself a ScrollViewer is
        // found.
        if (root is T hit) return hit;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            if (Find<T>(child) is { } found) return found;
        if (root is Visual)
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
                if (Find<T>(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Weak keys let a closed window's combos and their state be collected.
    /// </summary>
    static readonly ConditionalWeakTable<ComboBox, State> States = new();

    sealed class State
    {
        public TextBox? Filter;
        public string   Pending  = "";
        public bool     Injected;
    }
}
