using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BloodborneLauncher.Views;

/// <summary>
/// Mouse-wheel scrolling for a settings page: the wheel over a slider, a combobox or
/// an element tagged "capture-wheel" belongs to that control, an inner scroller that
/// can still scroll keeps its own scrolling, and nothing scrolls while a combobox's
/// dropdown list is open. Otherwise the page scrolls vertically. Attach to each
/// settings page's ScrollViewer.
/// </summary>
public static class PageScroll
{
    /// <summary>
    /// Preview-scroll the page wherever the wheel lands, unless something below the
    /// pointer owns it: an inner scroller that can still scroll that way, a slider or
    /// a combobox, or an element tagged to capture the wheel.
    /// </summary>
    public static void Attach(ScrollViewer page)
    {
        page.PreviewMouseWheel += (_, e) =>
        {
            // This handler runs as the wheel event tunnels down, before any inner control sees it.
            // Returning unhandled lets that control scroll itself.
            if (e.Handled || DropDownOpen(e.OriginalSource, page) || Owned(e.OriginalSource as DependencyObject, page, e.Delta)) return;
            // A positive delta (wheel away from the user) lowers the offset, moving the page up.
            // One 120-unit notch moves 120 device-independent pixels.
            page.ScrollToVerticalOffset(page.VerticalOffset - e.Delta);
            e.Handled = true;
        };
    }

    /// <summary>Is a combobox's dropdown list up (whether or not the pointer is on it)?</summary>
    private static bool DropDownOpen(object? source, ScrollViewer page)
    {
        // While a dropdown is open, the combobox captures the mouse, so the wheel is blocked even
        // over the page.
        if (Mouse.Captured is ComboBox { IsDropDownOpen: true }) return true;
        return source is Visual visual
            && PresentationSource.FromVisual(visual) is { } sourceWindow
            && sourceWindow != PresentationSource.FromVisual(page);   // the popup is its own window
    }

    /// <summary>Walking up the tree from the source: does something below the page
    /// take the wheel itself - a scroller that can still scroll in the direction, a
    /// slider, a combobox or an element tagged "capture-wheel"?</summary>
    private static bool Owned(DependencyObject? source, ScrollViewer page, int delta)
    {
        while (source is not null && source != page)
        {
            // An inner scroller keeps the wheel only while it can still move that way. At its top
            // or bottom, the wheel passes to the page.
            if (source is ScrollViewer scroller && scroller.ScrollableHeight > 0
                && (delta > 0 ? scroller.VerticalOffset > 0 : scroller.VerticalOffset < scroller.ScrollableHeight))
                return true;
            if (source is ComboBox or Slider) return true;
            if (source is FrameworkElement { Tag: "capture-wheel" }) return true;
            // Elements such as text runs are not Visuals. For those, the walk climbs the logical
            // tree, because the visual-tree helper accepts only Visual and Visual3D.
            source = source is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }
}
