/*
 * A borderless modal dialog lists every preset from Presets.All as a card with a button that
 * applies it to the workspace INI, plus a card for going back when Presets.HasPrevious is true.
 * Both kinds of button go through Change, which refuses while the game runs and reports file
 * errors. On success it marks the dialog as changed, schedules a save, logs the message and
 * rebuilds the rows. Open reads that mark after ShowDialog returns and only then asks the main
 * window to reload its pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BloodborneLauncher.Core;
using static BloodborneLauncher.Core.Localization;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

/// <summary>
/// Lists the ready-made settings sets and lets the user try one and go back.
/// Shown as a dialog; it hands back whether anything changed,
/// so the main window can redraw its pages afterwards.
/// </summary>
public sealed class PresetsWindow : Window
{
    /// <summary>Shows the dialog and, if a preset was applied, redraws the main window's pages.</summary>
    public static void Open()
    {
        var dialog = new PresetsWindow();
        dialog.ShowDialog();
        // _changed is set only after a successful edit, so closing without applying anything skips
        // the reload.
        if (dialog._changed)
            MainWindow.Instance?.ReloadPages();
    }

    /// <summary>
    /// Read on every use, so it always follows Workspace.Current at that moment rather than a value
    /// captured at construction.
    /// </summary>
    static Workspace Ws => Workspace.Current;

    /// <summary>
    /// Refresh empties and refills this panel; it sits in the layout once, so rebuilds do not touch
    /// the rest of the window.
    /// </summary>
    readonly StackPanel _rows = new();
    bool _changed;

    PresetsWindow()
    {
        var owner = System.Windows.Application.Current.MainWindow;
        // Only a loaded, visible, non-minimized main window becomes the owner; otherwise the
        // dialog centers on the screen and gets its own taskbar button.
        Owner = owner is { IsLoaded: true, IsVisible: true, WindowState: not WindowState.Minimized } ? owner : null;
        WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        UseLayoutRounding = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // WPF allows transparency only with WindowStyle.None, set just above; together with the
        // transparent background, this lets the rounded card and its shadow show against whatever
        // lies behind.
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = Owner == null;
        Title = T("Presets");
        SetResourceReference(FontFamilyProperty, "UiFont");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");

        var intro = new TextBlock
        {
            Text = T("A preset fills in the picture, effect and lighting settings on the Graphics page. They stay editable there."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Margin = new Thickness(0, 8, 0, 14)
        };
        intro.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        // With both IsDefault and IsCancel set, Enter and Escape each close the dialog.
        var close = new Button { Content = T("Close"), Appearance = ControlAppearance.Primary, MinWidth = 100, IsDefault = true, IsCancel = true };
        close.Click += (_, _) => Close();

        var footer = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);

        var stack = new StackPanel { Width = 600 };
        stack.Children.Add(LauncherPage.Text(T("Presets"), "PageTitle"));
        stack.Children.Add(intro);
        stack.Children.Add(_rows);
        stack.Children.Add(footer);

        // The outer margin leaves space inside the transparent window for the drop shadow to draw.
        var card = new Border
        {
            Margin = new Thickness(24),
            Padding = new Thickness(22, 20, 22, 18),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Child = stack,
            Effect = new DropShadowEffect
            {
                BlurRadius = 40, ShadowDepth = 8, Direction = 270, Opacity = 0.55,
                Color = Colors.Black
            }
        };
        card.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "DialogStrokeBrush");
        Content = card;

        Refresh();
        UiScale.Attach(this, remember: false);
    }

    /// <summary>Fills the list with one row per preset, plus a row for going back.</summary>
    void Refresh()
    {
        _rows.Children.Clear();

        foreach (var preset in Presets.All)
        {
            // For the preset already in use, the button reads Selected and is disabled, so it
            // cannot be applied again.
            bool current = Presets.IsCurrent(preset, Ws.Ini);
            var use = LauncherPage.SmallButton(
                current ? T("Selected") : T("Use"),
                current ? SymbolRegular.Checkmark16 : SymbolRegular.PlayCircle24,
                (_, _) => Change(ini => Presets.Apply(preset, ini), F($"Preset in use: {preset.Name}. It takes effect the next time the game starts.")),
                current ? ControlAppearance.Primary : ControlAppearance.Secondary);
            use.IsEnabled = !current;

            var card = LauncherPage.Card(SymbolRegular.Sparkle24, preset.Name, null, LauncherPage.Row(use), out var hint);
            LauncherPage.SetHint(hint, current ? T("In use. ") + preset.Description : preset.Description);
            _rows.Children.Add(card);
        }

        // With no earlier settings stored, the list ends without a way back.
        if (!Presets.HasPrevious)
            return;

        var back = LauncherPage.SmallButton(T("Go back"), SymbolRegular.ArrowUndo24, (_, _) => Change(Presets.GoBack, T("Your previous picture and lighting settings are back.")), ControlAppearance.Secondary);
        var backCard = LauncherPage.Card(SymbolRegular.ArrowUndo24, T("Back to my settings"), T("Puts back the values you had before the first preset you used"), LauncherPage.Row(back), out var backHint);
        _rows.Children.Add(backCard);
    }

    /// <summary>Edits the settings through <paramref name="change"/> and reports the outcome.</summary>
    void Change(Action<IniFile> change, string done)
    {
        // The edit is refused while the game runs, and nothing is marked changed.
        if (Ws.Game.Running)
        {
            Prompt.Tell(T("Close the game first"), T("The game changes these settings too while it runs."));
            return;
        }

        try
        {
            change(Ws.Ini);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
        {
            // Only IO, access and invalid-data errors are caught here; after one, nothing is
            // saved, logged or redrawn, and any other exception propagates.
            Prompt.Tell(T("Could not change the settings"), ex.Message);
            return;
        }

        _changed = true;
        Ws.SaveSoon();
        Ws.Log(done, LogLevel.Good);
        // Rebuilding after the save is scheduled shows the new preset as Selected and can reveal
        // the go-back card.
        Refresh();
    }
}
