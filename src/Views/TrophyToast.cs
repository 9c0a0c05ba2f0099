using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using static BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Views;

using TextBlock = System.Windows.Controls.TextBlock;

/// <summary>
/// The banner shown over the game when a trophy unlocks, in the console's style: icon, "Trophy
/// earned" and the name, in the corner the trophy_position setting names. It never takes focus
/// and lets clicks through, so the game keeps its input. Trophies that unlock together are shown
/// one after another.
/// </summary>
public static class TrophyToast
{
    private static readonly TimeSpan Shown = TimeSpan.FromSeconds(6), Fade = TimeSpan.FromMilliseconds(300);
    private static readonly Queue<Trophy> Waiting = new();
    private static bool _showing;

    private const int GwlExStyle = -20, WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    /// <summary>The colour of each grade, as the console shows it.</summary>
    public static Color GradeColor(Grade grade) => grade switch
    {
        Grade.Platinum => Color.FromRgb(0xB8, 0xD4, 0xEA),
        Grade.Gold => Color.FromRgb(0xE3, 0xB9, 0x4B),
        Grade.Silver => Color.FromRgb(0xC3, 0xC8, 0xCE),
        _ => Color.FromRgb(0xC2, 0x7D, 0x4F),
    };

    /// <summary>Queues the banner and plays the trophy sound; safe from any thread.</summary>
    public static void Announce(Trophy trophy) => Workspace.Dispatch(() =>
    {
        var settings = Workspace.Current.Settings;
        if (settings.Bool("trophy_sound"))
            Chime.Play(settings.Int("trophy_volume"), settings.Str("trophy_sound_file"));
        Waiting.Enqueue(trophy);
        if (!_showing) ShowNext();
    });

    private static void ShowNext()
    {
        if (!(_showing = Waiting.TryDequeue(out var trophy))) return;

        var icon = new Image { Width = 48, Height = 48, Margin = new Thickness(0, 0, 14, 0) };
        if (TrophyIcons.For(Workspace.Current.Settings, trophy.Id) is { } path)
            icon.Source = new BitmapImage(new Uri(path));
        var earned = new TextBlock { Text = T("You have earned a trophy."), FontSize = 12, Opacity = 0.8, Foreground = Brushes.White };
        var name = new TextBlock
        {
            Text = trophy.Name, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var grade = new TextBlock { Text = Trophy.GradeName(trophy.Grade), FontSize = 12, Foreground = new SolidColorBrush(GradeColor(trophy.Grade)) };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { earned, name, grade } };
        DockPanel.SetDock(icon, Dock.Left);
        var banner = new Border
        {
            Width = 380, Padding = new Thickness(14, 12, 18, 12), Margin = new Thickness(24),
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(0, 0, 0, 3),
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x12, 0x12, 0x14)),
            BorderBrush = new SolidColorBrush(GradeColor(trophy.Grade)),
            Child = new DockPanel { Children = { icon, text } },
        };

        var window = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Topmost = true,
            Focusable = false, IsHitTestVisible = false, SizeToContent = SizeToContent.WidthAndHeight,
            Content = banner, Opacity = 0, Title = trophy.Name,
        };
        window.SetResourceReference(Window.FontFamilyProperty, "UiFont");
        window.SourceInitialized += (_, _) =>
        {
            if (!OperatingSystem.IsWindows()) return;
            // Not activatable and transparent to the mouse: a click on the banner reaches the game.
            var handle = new WindowInteropHelper(window).Handle;
            SetWindowLongPtr(handle, GwlExStyle, (IntPtr)((long)GetWindowLongPtr(handle, GwlExStyle) | WsExTransparent | WsExToolWindow | WsExNoActivate));
        };
        // The corner is placed once the size is known. Over the whole screen, not the work area:
        // the game covers the taskbar.
        window.Loaded += (_, _) =>
        {
            string corner = Workspace.Current.Settings.Str("trophy_position");
            window.Left = corner.EndsWith("left", StringComparison.Ordinal) ? 0 : SystemParameters.PrimaryScreenWidth - window.ActualWidth;
            window.Top = corner.StartsWith("bottom", StringComparison.Ordinal) ? SystemParameters.PrimaryScreenHeight - window.ActualHeight : 0;
            window.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, Fade));
        };
        var timer = new DispatcherTimer { Interval = Shown };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var fade = new DoubleAnimation(0, Fade);
            fade.Completed += (_, _) => { window.Close(); ShowNext(); };
            window.BeginAnimation(UIElement.OpacityProperty, fade);
        };
        window.Show();
        timer.Start();
    }
}
