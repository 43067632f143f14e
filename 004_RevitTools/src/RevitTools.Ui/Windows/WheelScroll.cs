using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RevitTools.Ui.Windows;

/// <summary>
/// Sends the mouse wheel to the outer scroll viewer, unless the pointer is over an open
/// dropdown or over an inner scroll viewer that can still move in the wheel's direction.
/// </summary>
internal static class WheelScroll
{
    public static void Attach(ScrollViewer outer)
        => outer.PreviewMouseWheel += (s, e) => OnWheel(outer, e);

    private static void OnWheel(ScrollViewer outer, MouseWheelEventArgs e)
    {
        if (e.Handled)
            return;

        // Walks from the element under the pointer up to the outer viewer. Running out at null
        // still leaves the wheel to the outer viewer.
        for (DependencyObject? d = e.OriginalSource as DependencyObject;
             d != null && !ReferenceEquals(d, outer);
             d = Parent(d))
        {
            // An opened list runs out on its own panel.
            if (d is ComboBox { IsDropDownOpen: true })
                return;

            // An inner viewer that can still move this way scrolls itself.
            if (d is ScrollViewer sv && sv.ScrollableHeight > 0
                                     && (e.Delta > 0 ? sv.VerticalOffset > 0 : sv.VerticalOffset < sv.ScrollableHeight))
                return;
        }

        // Delta is positive when the wheel turns away from the user, so one notch of 120 moves the
        // view 120 units up.
        outer.ScrollToVerticalOffset(outer.VerticalOffset - e.Delta);
        // Handling it here stops inner controls from also scrolling on the same turn.
        e.Handled = true;
    }

    /// <summary>
    /// Tries the visual parent first and falls back to the logical parent, which is the only parent
    /// for non-visual elements and for popup content roots.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d)
        => d is Visual ? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
                       : LogicalTreeHelper.GetParent(d);
}
