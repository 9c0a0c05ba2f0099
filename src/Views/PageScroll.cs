using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace BloodborneLauncher.Views;

// Decides whether a mouse-wheel notch scrolls the page or an element inside it.
public static class PageScroll
{
    private enum Wheel
    {
        Page,
        Inner,
        Swallow
    }

    /// <summary>
    /// This state is static, so it is shared by every page attached here.
    /// </summary>
    private static ScrollViewer? _lastInner;
    private static int _lastTime;
    private const int GestureGapMs = 300;

    public static void Attach(ScrollViewer page)
    {
        page.PreviewMouseWheel += (_, e) =>
        {
            // Events already handled, open drop-downs and wheel input from popups get default
            // handling.
            if (e.Handled || DropDownOpen(e.OriginalSource, page)) return;

            switch (Owner(e.OriginalSource as DependencyObject, page, e.Delta, e.Timestamp))
            {
                case Wheel.Inner:
                    return; // the inner ScrollViewer, combo or slider scrolls itself

                case Wheel.Swallow:
                    e.Handled = true;
                    return;

                default:
                    // A positive Delta is wheel-up, so subtracting it moves toward the top. A 120
                    // notch lowers the offset by 120.
                    page.ScrollToVerticalOffset(page.VerticalOffset - e.Delta);
                    e.Handled = true;
                    break;
            }
        };
    }

    // The wheel is left alone while a combo box's drop-down is open, or when it
    // comes from another presentation source such as a popup.
    private static bool DropDownOpen(object? source, ScrollViewer page)
    {
        if (Mouse.Captured is ComboBox { IsDropDownOpen: true }) return true;

        return source is Visual v && PresentationSource.FromVisual(v) is { } ps
            && ps != PresentationSource.FromVisual(page);
    }

    private static Wheel Owner(DependencyObject? source, ScrollViewer page, int delta, int time)
    {
        while (source is not null && source != page)
        {
            // A ScrollViewer that can still move in the wheel's direction takes the motion.
            // The one that took it last keeps swallowing notches that follow within a short
            // gap, so a gesture over a list does not spill onto the page.
            if (source is ScrollViewer { ScrollableHeight: > 0 } sv)
            {
                // A positive delta needs room above, and a negative delta needs room below.
                bool canInner = delta > 0 ? sv.VerticalOffset > 0 : sv.VerticalOffset < sv.ScrollableHeight;
                // The range check discards a negative difference. For example, a notch 250 ms
                // after the last is swallowed, but one 300 ms later is not.
                bool lingering = sv == _lastInner && time - _lastTime is >= 0 and < GestureGapMs;

                if (canInner || lingering)
                {
                    _lastInner = sv;
                    _lastTime = time;
                    // At its end within the gap, the list swallows the notch so the page does not
                    // move.
                    return canInner ? Wheel.Inner : Wheel.Swallow;
                }
            }

            // Combo boxes and sliders handle the wheel themselves.
            if (source is ComboBox or Slider) return Wheel.Inner;

            // So do elements tagged "capture-wheel".
            if (source is FrameworkElement { Tag: "capture-wheel" }) return Wheel.Inner;

            // Content elements that are not Visuals have no visual parent, so the walk climbs the
            // logical tree for them.
            source = source is Visual or Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }

        // Nothing below the page claimed the wheel.
        return Wheel.Page;
    }
}
