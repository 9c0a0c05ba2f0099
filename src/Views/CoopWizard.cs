/*
 * Runs a modal, multi-page walk-through in one borderless window that reuses the same header,
 * intro and choice panel for every page. _picked keeps one choice index per page, and _page tracks
 * the page on screen. Go redraws the current page from these. Clicking a choice updates _picked
 * and redraws; Back and Next move through the pages. On the last page, Next becomes Finish, which
 * copies the picks into Ws.Ini, logs, and sets DialogResult so that Open can reload the main
 * window's pages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BloodborneLauncher.Core;
using static BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Views;

using Button = Wpf.Ui.Controls.Button;
using ControlAppearance = Wpf.Ui.Controls.ControlAppearance;
using TextBlock = System.Windows.Controls.TextBlock;

/// <summary>
/// The co-op setup walk-through: one question per <see cref="CoopPresets"/> page, each answered
/// by picking one of its choices. Nothing is written until Finish, which writes every chosen
/// choice's party_* keys; closing early leaves the settings as they were.
/// </summary>
public sealed class CoopWizard : Window
{
    /// <summary>
    /// Workspace.Current is read again on each use rather than kept by the window.
    /// </summary>
    static Workspace Ws => Workspace.Current;

    readonly CoopPresets.Page[] _pages = CoopPresets.Pages();
    /// <summary>
    /// Holds one choice index per page, in step with _pages. The constructor fills it, choice
    /// clicks change it, and Finish reads it.
    /// </summary>
    readonly int[] _picked;
    readonly TextBlock _step = LauncherPage.Text("", "StatLabel");
    readonly TextBlock _title = LauncherPage.Text("", "PageTitle");
    readonly TextBlock _intro = new() { TextWrapping = TextWrapping.Wrap, FontSize = 13, Margin = new Thickness(0, 6, 0, 14) };
    readonly StackPanel _choices = new();
    readonly Button _back, _next;
    /// <summary>
    /// Index of the page on screen; only Go sets it.
    /// </summary>
    int _page;

    /// <summary>Shows the wizard and, when it was finished, redraws the pages with the new rules.</summary>
    public static void Open()
    {
        var wizard = new CoopWizard();
        // ShowDialog returns true only after Finish sets DialogResult. Close, Escape or closing
        // the window any other way return false, so the pages are not reloaded then.
        if (wizard.ShowDialog() == true)
            MainWindow.Instance?.ReloadPages();
    }

    CoopWizard()
    {
        // Each page starts on the answer the current settings give, or on the recommended one
        // when they match none of its choices.
        _picked = _pages.Select(p => CoopPresets.Match(p, Ws.Ini.Raw) is var i and >= 0 ? i : CoopPresets.Match(p, _ => null)).ToArray();

        var owner = Application.Current.MainWindow;
        // As in the presets window: only a shown main window can own the dialog.
        Owner = owner is { IsLoaded: true, IsVisible: true, WindowState: not WindowState.Minimized } ? owner : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        // Without an owner, the dialog is centred on the screen and gets its own taskbar button so
        // it can still be found.
        ShowInTaskbar = Owner == null;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        UseLayoutRounding = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF allows transparency only with WindowStyle.None, set above. The transparent
        // background lets the rounded card and its shadow form the window's visible shape.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        Title = T("Co-op setup");
        SetResourceReference(FontFamilyProperty, "UiFont");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        _intro.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _title.TextWrapping = TextWrapping.Wrap;

        var close = new Button { Content = T("Close"), Appearance = ControlAppearance.Transparent, MinWidth = 90 };
        close.Click += (_, _) => Close();
        _back = new Button { Content = T("Back"), MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
        // Go disables Back on page 0, so this never asks for page -1.
        _back.Click += (_, _) => Go(_page - 1);
        _next = new Button { MinWidth = 120, Appearance = ControlAppearance.Primary, IsDefault = true };
        // On the last page the same button finishes instead of moving on: with four pages, a click
        // on index 3 calls Finish. IsDefault makes Enter do the same.
        _next.Click += (_, _) => { if (_page == _pages.Length - 1) Finish(); else Go(_page + 1); };
        var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
        DockPanel.SetDock(close, Dock.Left);
        footer.Children.Add(close);
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Children = { _back, _next } };
        DockPanel.SetDock(nav, Dock.Right);
        footer.Children.Add(nav);

        var card = new Border
        {
            Margin = new Thickness(24), Padding = new Thickness(22, 20, 22, 18),
            CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1),
            Child = new StackPanel { Width = 560, Children = { _step, _title, _intro, _choices, footer } },
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Direction = 270, Opacity = 0.55, Color = Colors.Black },
        };
        card.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "DialogStrokeBrush");
        // Only presses on the card's own border or panels drag the window; presses on buttons or
        // text come from other sources and are ignored.
        card.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Border or StackPanel) DragMove(); };
        Content = card;

        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // This must come after _back and _next are built, since Go sets their state.
        Go(0);
        UiScale.Attach(this);
    }

    /// <summary>Shows one page: its question and a button per choice, the picked one
    /// highlighted.</summary>
    void Go(int page)
    {
        _page = page;
        var shown = _pages[page];
        _step.Text = F($"Question {page + 1} of {_pages.Length}");
        _title.Text = shown.Title;
        _intro.Text = shown.Intro;
        // The choice buttons are rebuilt on every call, so a redraw after a pick shows the new
        // highlight.
        _choices.Children.Clear();
        for (int i = 0; i < shown.Choices.Length; i++)
        {
            // A fresh copy on each pass gives every click handler its own index instead of the
            // loop's final value.
            int index = i;
            var info = LauncherPage.Text(shown.Choices[i].Info, "Muted");
            info.TextWrapping = TextWrapping.Wrap;
            var choice = new Button
            {
                Content = new StackPanel { Children = { LauncherPage.Text(shown.Choices[i].Name, "RowTitle"), info } },
                Appearance = index == _picked[page] ? ControlAppearance.Primary : ControlAppearance.Secondary,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8),
            };
            // Picking a choice only redraws this page; moving on is left to Next.
            choice.Click += (_, _) => { _picked[page] = index; Go(page); };
            _choices.Children.Add(choice);
        }
        _back.IsEnabled = page > 0;
        _next.Content = page == _pages.Length - 1 ? T("Finish") : T("Next");
    }

    void Finish()
    {
        // Pairs are written in page order, so if two pages set the same key, the later page's
        // value wins.
        for (int i = 0; i < _pages.Length; i++)
            foreach (var (key, value) in _pages[i].Choices[_picked[i]].Values)
                Ws.Ini.Set(key, value);
        Ws.SaveSoon();
        Ws.Log(T("Co-op setup saved."), LogLevel.Good);
        // Setting DialogResult closes the dialog and makes ShowDialog in Open return true.
        DialogResult = true;
    }
}
