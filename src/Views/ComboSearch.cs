using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using static BloodborneLauncher.Core.Localization;
using TextBox = Wpf.Ui.Controls.TextBox;
using SymbolIcon = Wpf.Ui.Controls.SymbolIcon;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace BloodborneLauncher.Views;

/// <summary>
/// A type-to-search box inside long dropdowns. A filter box is added at the top of any dropdown with at least
/// <see cref="FilterFrom"/> choices. Every typed word has to match, in any order and any case. Enter picks the first
/// visible row, Down moves into the list and Escape clears the filter.
/// </summary>
public static class ComboSearch
{
    /// <summary>
    /// Choices a dropdown needs before it gets the filter box.
    /// </summary>
    public const int FilterFrom = 9;

    sealed class State
    {
        public TextBox? Filter;
        public bool Injected;
        public string Pending = "";
    }

    /// <summary>
    /// The table doesn't keep a box alive, and its state goes with it.
    /// </summary>
    static readonly ConditionalWeakTable<ComboBox, State> States = new();

    public static void Attach(ComboBox box)
    {
        // Editable boxes have their own text entry. A second Attach does nothing, so the handlers
        // are never doubled.
        if (box.IsEditable || States.TryGetValue(box, out _))
        {
            return;
        }

        States.Add(box, new State());
        // WPF's own name search too, so nothing is lost when one of these lists arrives without a filter.
        box.IsTextSearchEnabled = true;
        box.GotKeyboardFocus += (_, _) => Label(box);
        box.DropDownOpened += (_, _) => Opened(box);
        box.DropDownClosed += (_, _) => Closed(box);
        box.PreviewTextInput += (_, e) => Typed(box, e);
    }

    /// <summary>
    /// Counts every item, hidden or not, including ones that aren't ComboBoxItem.
    /// </summary>
    static bool Long(ComboBox box) => box.Items.Count >= FilterFrom;

    /// <summary>
    /// Gives WPF's own search a name for each item. Text already set is kept, and items that aren't
    /// ComboBoxItem are passed over.
    /// </summary>
    static void Label(ComboBox box)
    {
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            if (string.IsNullOrEmpty(TextSearch.GetText(item)))
            {
                TextSearch.SetText(item, Text(item));
            }
        }
    }

    static string Text(ComboBoxItem item) => item.Content as string ?? item.Content?.ToString() ?? "";

    /// <summary>
    /// Typing opens the closed dropdown, and the keystroke seeds its filter. Typing inside the filter itself is left
    /// alone.
    /// </summary>
    static void Typed(ComboBox box, TextCompositionEventArgs e)
    {
        // Control characters and short lists are left to WPF's default handling.
        if (!Long(box) || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
        {
            return;
        }

        var state = States.GetValue(box, _ => new State());
        // Typing into the filter, or into anything inside it, goes on normally.
        if (state.Filter is not null && e.OriginalSource == state.Filter)
        {
            return;
        }

        if (state.Filter is { } filter && filter.IsKeyboardFocusWithin)
        {
            return;
        }

        e.Handled = true; // don't let WPF's first-letter jump move the selection as well
        if (!box.IsDropDownOpen)
        {
            // Keys typed before the popup has opened pile up here, and Opened moves them into the
            // filter.
            state.Pending += e.Text;
            box.IsDropDownOpen = true;
        }
        else if (state.Filter is not null)
        {
            // The dropdown is open but focus is in the list, so the key goes into the filter and
            // focus follows it.
            state.Filter.Text += e.Text;
            FocusFilter(state.Filter);
        }
    }

    /// <summary>
    /// Opening the dropdown resets the filter, seeds it with a key pressed to get here and focuses it.
    /// </summary>
    static void Opened(ComboBox box)
    {
        Label(box);
        var state = States.GetValue(box, _ => new State());
        if (!Long(box))
        {
            state.Pending = "";
            return;
        }

        // Injection is tried only once. If it fails, the box stays without a filter and WPF's own
        // search still works.
        if (!state.Injected)
        {
            state.Injected = true;
            state.Filter = Inject(box);
        }

        if (state.Filter is not { } filter)
        {
            state.Pending = "";
            return;
        }

        // Setting the same text raises no TextChanged, so Apply is called directly as well.
        filter.Text = state.Pending;
        state.Pending = "";
        Apply(box, filter.Text);
        // One beat later, so the caret lands after any seeding has redrawn.
        box.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            // The dropdown may already have closed by the time this runs.
            if (box.IsDropDownOpen)
            {
                FocusFilter(filter);
            }
        });
    }

    /// <summary>
    /// Closing with a typed filter in the box: reset it, so reopening later starts from the whole list.
    /// </summary>
    static void Closed(ComboBox box)
    {
        if (!States.TryGetValue(box, out var state))
        {
            return;
        }

        state.Pending = "";
        if (state.Filter is { Text.Length: > 0 } filter)
        {
            filter.Text = "";
        }

        // Clearing the text reapplies through TextChanged. This call covers a filter that was
        // already empty, or no filter at all.
        Apply(box, "");
    }

    static void FocusFilter(TextBox filter)
    {
        filter.Focus();
        Keyboard.Focus(filter);
        // The caret goes at the end so further keys append.
        filter.CaretIndex = filter.Text.Length;
    }

    static void Apply(ComboBox box, string text)
    {
        // Every word must appear as a substring, in any order and case. "dark souls" matches
        // "Souls of the Dark". An empty text shows every row.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var item in box.Items.OfType<ComboBoxItem>())
        {
            var label = Text(item);
            var match = words.All(w => label.Contains(w, StringComparison.OrdinalIgnoreCase));
            item.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Disabled rows are never picked.
    /// </summary>
    static ComboBoxItem? FirstShown(ComboBox box) =>
        box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Visibility == Visibility.Visible && i.IsEnabled);

    /// <summary>
    /// Puts the filter box above the list inside the popup. The list host (a ScrollViewer, or else an ItemsPresenter)
    /// is taken out of the tree. The filter and the host then sit one above the other in a dock panel, which goes
    /// where the host was. Null where none of that is there, in which case the dropdown stands as it was.
    /// </summary>
    static TextBox? Inject(ComboBox box)
    {
        // Makes sure the template parts exist to be found.
        box.ApplyTemplate();
        if (((box.Template?.FindName("PART_Popup", box)) as Popup)?.Child is not { } popupRoot)
        {
            return null;
        }

        if (((FrameworkElement?)Find<ScrollViewer>(popupRoot) ?? Find<ItemsPresenter>(popupRoot)) is not { } host)
        {
            return null;
        }

        var filter = new TextBox
        {
            PlaceholderText = T("Type to filter"),
            PlaceholderEnabled = true,
            ClearButtonEnabled = true,
            Icon = new SymbolIcon { Symbol = SymbolRegular.Search24 },
            Margin = new Thickness(6, 6, 6, 4),
            MinHeight = 0,
            Padding = new Thickness(8, 5, 8, 5),
        };
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(filter, Dock.Top);

        switch (LogicalTreeHelper.GetParent(host) ?? VisualTreeHelper.GetParent(host))
        {
            case Decorator holder:
                // An element can have only one parent, so the host is detached before it goes into
                // the dock.
                holder.Child = null;
                dock.Children.Add(filter);
                dock.Children.Add(host);
                holder.Child = dock;
                break;
            case Panel panel:
            {
                var at = panel.Children.IndexOf(host);
                // The host is only a visual child here. Nothing has been changed yet, so the
                // template is left as it was.
                if (at < 0)
                {
                    return null;
                }

                panel.Children.RemoveAt(at);
                // The dock takes the host's grid cell. Its margin moves across so the spacing is
                // applied once, not twice.
                foreach (var prop in new[] { Grid.RowProperty, Grid.ColumnProperty, Grid.RowSpanProperty, Grid.ColumnSpanProperty })
                {
                    dock.SetValue(prop, host.GetValue(prop));
                }

                dock.Margin = host.Margin;
                host.Margin = new Thickness(0);
                dock.Children.Add(filter);
                dock.Children.Add(host);
                panel.Children.Insert(at, dock);
                break;
            }
            case ContentControl content when content.Content == host:
                content.Content = null;
                dock.Children.Add(filter);
                dock.Children.Add(host);
                content.Content = dock;
                break;
            default:
                return null;
        }

        // Hooked only once the filter is really in place.
        filter.TextChanged += (_, _) => Apply(box, filter.Text);
        filter.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                    // With a filter typed, Enter takes the first visible row.
                    if (filter.Text.Trim().Length > 0 && FirstShown(box) is { } hit)
                    {
                        box.SelectedItem = hit;
                    }

                    box.IsDropDownOpen = false;
                    e.Handled = true;
                    break;
                case Key.Down:
                    if (FirstShown(box) is { } item)
                    {
                        item.Focus();
                        item.BringIntoView();
                    }

                    // Swallowed even when no row is shown.
                    e.Handled = true;
                    break;
                // An empty filter leaves Escape unhandled, for the dropdown to deal with itself.
                case Key.Escape when filter.Text.Length > 0:
                    filter.Text = "";
                    e.Handled = true;
                    break;
            }
        };
        return filter;
    }

    /// <summary>
    /// The first <typeparamref name="T"/> at or below root. The logical children are searched first, then the visual
    /// tree below that, because the ItemsPresenter is not a logical child of its owner.
    /// </summary>
    static T? Find<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T match)
        {
            return match;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (Find<T>(child) is { } deeper)
            {
                return deeper;
            }
        }

        // Only a Visual is asked for visual children. A Visual3D is not searched below.
        if (root is Visual)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                if (Find<T>(VisualTreeHelper.GetChild(root, i)) is { } deeper)
                {
                    return deeper;
                }
            }
        }

        return null;
    }
}
