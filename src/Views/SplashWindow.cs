/*
 * Shows a borderless, transparent, topmost card with an animated GIF while the game starts, then
 * fades it out. Open creates and shows the window unless the splash is turned off. The constructor
 * builds the visuals with Build, then on Loaded it starts Play and a 500 ms fade-in. It also
 * starts a 400 ms timer that runs Check, which decides when Fade should run. Check and Fade share
 * the _closing flag, so the fade-out starts once and Finished is raised once, whether Fade comes
 * from Check or from a caller.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Views;

/// <summary>
/// The short intro played while the game starts. It stays on top until
/// bb-probe's game window has shown (after a minimum time), the game has
/// ended, or a maximum time has passed, then fades out.
/// </summary>
internal sealed class SplashWindow : Window
{
    /// <summary>
    /// While the game runs, the splash stays at least this long, even if the game window is already
    /// up.
    /// </summary>
    private static readonly TimeSpan MinShown = TimeSpan.FromSeconds(3.7);
    /// <summary>
    /// Upper limit: once passed, the splash fades even though no bb-probe window has been found.
    /// </summary>
    private static readonly TimeSpan MaxShown = TimeSpan.FromSeconds(90);
    private static readonly Uri GifUri =
        new("pack://application:,,,/Assets/red_moon_splash.gif");

    /// <summary>
    /// Polled on every timer tick; a false result fades the splash at once, ignoring MinShown.
    /// </summary>
    private readonly Func<bool> _gameRunning;
    /// <summary>
    /// Measured from construction, not from Loaded, so the fade-in counts toward MinShown.
    /// </summary>
    private readonly DateTime _opened = DateTime.UtcNow;
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly ScaleTransform _scale = new(1, 1);
    /// <summary>
    /// Set by Fade; later Check ticks and repeated Fade calls return early.
    /// </summary>
    private bool _closing;

    /// <summary>
    /// Raised after the window has closed; the argument is true when the fade began because the
    /// game was no longer running.
    /// </summary>
    public event Action<bool>? Finished;

    private SplashWindow(Func<bool> gameRunning)
    {
        _gameRunning = gameRunning;
        WindowStyle = WindowStyle.None;
        // Transparency needs WindowStyle.None and must be set before Show; it lets the rounded
        // card and its red glow sit on a see-through window.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        // The splash appears without taking focus away from whatever is active.
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var gif = new Image
        {
            Width = 316,
            Height = 316,
            Stretch = Stretch.Uniform,
        };
        RenderOptions.SetBitmapScalingMode(gif, BitmapScalingMode.HighQuality);

        Content = Build(gif);
        // Starts invisible; the Loaded handler animates opacity from 0 to 1.
        Opacity = 0;

        Loaded += (_, _) =>
        {
            // If the GIF cannot be decoded, Play returns and the card shows without an image.
            Play(gif);
            BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(500)));
        };

        _poll.Tick += (_, _) => Check();
        _poll.Start();
    }

    /// <summary>Returns the shown splash, or null when it is turned off.</summary>
    public static SplashWindow? Open(Func<bool> gameRunning, bool off)
    {
        // When off, no window exists and Finished is never raised, so callers must handle the
        // null.
        if (off) return null;
        var splash = new SplashWindow(gameRunning);
        splash.Show();
        return splash;
    }

    private UIElement Build(Image gif)
    {
        // The card and the panel share this radius and background and sit in the same Grid cell,
        // so the card only adds its red shadow behind the panel.
        var corners = new CornerRadius(14);
        var card = new Border
        {
            CornerRadius = corners,
            // a touch of red under the card's own edge
            Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x0E, 0x14)),
            Effect = new DropShadowEffect
            {
                BlurRadius = 60, ShadowDepth = 0,
                Color = Color.FromRgb(0xC8, 0x23, 0x1B), Opacity = 0.45,
            },
        };

        var panel = new Border
        {
            Width = 360,
            Padding = new Thickness(22, 22, 22, 18),
            CornerRadius = corners,
            Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x0E, 0x14)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x14, 0x16)),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children =
                {
                    gif,
                    new TextBlock
                    {
                        Text = "Nightwatch", HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 14, 0, 2),
                        FontFamily = new FontFamily("Palatino Linotype, Georgia"),
                        FontSize = 26, FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromRgb(0xED, 0xE3, 0xCF)),
                        Effect = new DropShadowEffect
                        {
                            BlurRadius = 14, ShadowDepth = 0,
                            Color = Color.FromRgb(0xC8, 0x23, 0x1B), Opacity = 0.7,
                        },
                    },
                    new TextBlock
                    {
                        Text = "C O - O P", HorizontalAlignment = HorizontalAlignment.Center,
                        FontFamily = new FontFamily("Palatino Linotype, Georgia"),
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0x8F, 0x7C)),
                    },
                },
            },
        };

        // The 48-unit margin leaves room for the card's 60-unit shadow blur, which would otherwise
        // be clipped at the edge of the content-sized window.
        return new Grid
        {
            Margin = new Thickness(48),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _scale,
            Children = { card, panel },
        };
    }

    /// <summary>
    /// Plays the GIF frame by frame. Every frame is drawn at its own offset
    /// onto a transparent canvas of the GIF's logical screen size and shown
    /// as its own image for the GIF's per-frame delay.
    /// </summary>
    private static void Play(Image target)
    {
        BitmapDecoder decoder;
        try
        {
            // OnLoad reads every frame up front.
            decoder = BitmapDecoder.Create(
                GifUri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        catch
        {
            return; // a missing GIF should never keep the window or the game
        }

        // Defaults to the first frame's size, then the GIF's logical screen size overrides it when
        // present. For example, a 200×200 GIF whose later frames are 50×40 patches at (30,60) gets
        // every frame drawn on a 200×200 canvas, so Uniform stretch scales all frames alike.
        var canvas = new Rect(0, 0, decoder.Frames[0].PixelWidth, decoder.Frames[0].PixelHeight);
        var metadata = decoder.Metadata;
        if (metadata != null)
        {
            if (metadata.GetQuery("/logscrdesc/Width") is ushort w) canvas.Width = w;
            if (metadata.GetQuery("/logscrdesc/Height") is ushort h) canvas.Height = h;
        }

        // HoldEnd with no repeat setting plays the frames once and leaves the last one showing.
        var animation = new ObjectAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
        var time = TimeSpan.Zero;
        foreach (var frame in decoder.Frames)
        {
            var meta = frame.Metadata as BitmapMetadata;
            double left = meta?.GetQuery("/imgdesc/Left") is ushort l ? l : 0;
            double top = meta?.GetQuery("/imgdesc/Top") is ushort t ? t : 0;

            // the GIF's own "/grctlext/Delay" is the frame's display time in
            // centiseconds; 50 ms when it is missing or zero
            object? delay = meta?.GetQuery("/grctlext/Delay");
            // Example: a Delay of 4 gives 40 ms; a Delay of 0, or none, gives 50 ms.
            int ms = delay is ushort d && d > 0 ? d * 10 : 50;

            var group = new DrawingGroup();
            // A transparent rectangle covering the whole canvas fixes the drawing's bounds to the
            // canvas. Without it, the image would be sized to the frame's patch and lose its
            // offset.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(canvas)));
            group.Children.Add(new ImageDrawing(frame,
                new Rect(left, top, frame.PixelWidth, frame.PixelHeight)));
            // The frame drawing is made unchangeable before it becomes a key-frame value.
            group.Freeze();

            var image = new DrawingImage(group);
            image.Freeze();

            // Each key frame begins at the sum of the earlier delays: delays of 40, 40 and 100 ms
            // give start times of 0, 40 and 80 ms.
            animation.KeyFrames.Add(new DiscreteObjectKeyFrame(image, KeyTime.FromTimeSpan(time)));
            time += TimeSpan.FromMilliseconds(ms);
        }

        if (animation.KeyFrames.Count == 0) return;
        // The first frame is set directly, so an image shows before the animation's first tick.
        target.Source = (ImageSource)animation.KeyFrames[0].Value!;
        target.BeginAnimation(Image.SourceProperty, animation);
    }

    /// <summary>
    /// Runs on each 400 ms timer tick until Fade stops the timer.
    /// </summary>
    private void Check()
    {
        if (_closing) return;
        var shown = DateTime.UtcNow - _opened;
        bool ended = !_gameRunning();
        // while the game runs, stay at least MinShown and until its window
        // shows, but no longer than MaxShown
        if (!ended && (shown < MinShown || shown < MaxShown && !GameWindowShown())) return;
        // Example with the game running: at 2 s it waits; at 10 s with no bb-probe window it
        // waits; at 10 s with a window it fades; at 90 s it fades regardless. If the game has
        // ended, it fades at any time with gameEnded true.
        Fade(gameEnded: ended);
    }

    /// <summary>Whether a bb-probe process has a main window yet.</summary>
    private static bool GameWindowShown()
    {
        // Any process with this name counts. Each Process object is disposed by the using block.
        foreach (var p in Process.GetProcessesByName("bb-probe"))
            using (p)
            {
                // MainWindowHandle can throw if the process exits during the check; such a process
                // then counts as having no window.
                try { if (p.MainWindowHandle != IntPtr.Zero) return true; }
                catch { }
            }
        return false;
    }

    /// <summary>
    /// Public, so callers can end the splash early; any call after the first does nothing.
    /// </summary>
    public void Fade(bool gameEnded)
    {
        if (_closing) return;
        _closing = true;
        _poll.Stop();
        var span = TimeSpan.FromMilliseconds(600);
        // Only a target value is given, so the fade starts from the current opacity, even if the
        // fade-in is still running.
        var fade = new DoubleAnimation(0, span);
        // The window closes before Finished runs, so handlers see it already closed.
        fade.Completed += (_, _) => { Close(); Finished?.Invoke(gameEnded); };
        // The scale animations share the fade's 600 ms span; only the opacity animation's
        // Completed ends the splash.
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.96, span));
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.96, span));
        BeginAnimation(OpacityProperty, fade);
    }
}
