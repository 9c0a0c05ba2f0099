using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace BloodborneLauncher.Views;

// The Eldritch theme's backdrop: a still picture, a moon on the right, and two layers of drifting fog.
// The fog animations run at 30 fps and are paused whenever the backdrop is hidden or asleep.
public partial class EldritchArt : UserControl
{
    const string Folder = "pack://application:,,,/Nightwatch Co-op;component/Themes/Eldritch/";

    /// <summary>
    /// Failed loads are cached as null too, so a missing picture is not retried.
    /// </summary>
    static readonly Dictionary<string, BitmapSource?> Cache = new();

    public static BitmapSource? Picture(string name, int width = 0)
    {
        // The key includes the decode width, for example fog.png@2048, so each size is decoded
        // separately.
        var key = name + "@" + width;
        if (Cache.TryGetValue(key, out var decoded)) return decoded;
        BitmapSource? picture = null;
        try
        {
            BitmapImage image = new();
            image.BeginInit();
            image.UriSource = new(Folder + name, UriKind.Absolute);
            // OnLoad reads the whole image at EndInit. Freeze then makes it immutable and
            // shareable across threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            if (width > 0) image.DecodePixelWidth = width;
            image.EndInit();
            image.Freeze();
            picture = image;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException) { }
        return Cache[key] = picture;
    }

    readonly List<Storyboard> _ambient = new();
    bool _awake = true;

    public EldritchArt()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Layout();
    }

    public void Show(bool on)
    {
        _shown = on;
        Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The backdrop is built only on its first show. Later shows reuse it.
        if (on && !_built) Build();
        Run();
    }

    /// <summary>Lets the animations run or pauses them while the backdrop is shown.</summary>
    public void Awake(bool awake)
    {
        _awake = awake;
        Run();
    }

    void Run()
    {
        var run = _shown && _awake && _built;
        foreach (var storyboard in _ambient)
            if (run) storyboard.Resume(this);
            else storyboard.Pause(this);
    }

    /// <summary>A full-window blur over the backdrop only; the moon and the fog stay as they are. Zero radius clears it.</summary>
    public void Blur(double radius)
    {
        Backdrop.Effect = radius <= 0 ? null : new BlurEffect { Radius = radius, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance };
        // A negative margin of 1.5 × radius (-30 for radius 20) pushes the blur's soft edges
        // outside the clipped grid.
        Backdrop.Margin = new Thickness(radius <= 0 ? 0 : -radius * 1.5);
        Backdrop.CacheMode = radius <= 0 ? null : new BitmapCache();
    }

    bool _built, _shown;
    Image? _moon;
    ImageBrush? _fogBack, _fogFront;

    void Build()
    {
        // This flag is set first because Layout below returns early until it is true.
        _built = true;
        Backdrop.Source = Picture("backdrop.jpg", 2560);
        var moon = Picture("moon.png", 1200);
        // Without a moon, _moon stays null and Layout does nothing.
        if (moon != null) _moon = Add(Sky, moon);

        if (Picture("fog.png", 2048) is { } fog)
        {
            _fogBack = FogBrush(fog, 1.0);
            _fogFront = FogBrush(fog, 0.75);
            FogBack.Fill = _fogBack;
            FogFront.Fill = _fogFront;
            // Each drift distance equals one tile width: 2048 for the back layer and -1536 for the
            // 0.75-scale front layer. The forever loop therefore restarts on an identical frame.
            // The two layers move in opposite directions at about 14.6 and 16.2 px/s.
            Drift(_fogBack, 2048, 140);
            Drift(_fogFront, -1536, 95);
        }

        Layout();
    }

    static Image Add(Panel layer, BitmapSource source)
    {
        Image image = new() { Source = source, Stretch = Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        layer.Children.Add(image);
        return image;
    }

    static ImageBrush FogBrush(BitmapSource fog, double scale)
    {
        ImageBrush brush = new(fog)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.Fill,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new(0, 0, 2048 * scale, 512 * scale),
            AlignmentY = AlignmentY.Bottom,
        };
        // Drift casts this transform to animate its X. Replacing it with another transform type
        // breaks that cast.
        brush.Transform = new TranslateTransform();
        return brush;
    }

    void Drift(ImageBrush brush, double distance, double seconds)
    {
        var animation = new DoubleAnimation(0, distance, TimeSpan.FromSeconds(seconds)) { RepeatBehavior = RepeatBehavior.Forever };
        Ambient(animation, (TranslateTransform)brush.Transform!, TranslateTransform.XProperty);
    }

    void Ambient(DoubleAnimation animation, DependencyObject target, DependencyProperty property)
    {
        Storyboard storyboard = new();
        Timeline.SetDesiredFrameRate(storyboard, 30);
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, new(property));
        storyboard.Children.Add(animation);
        // isControllable is required for the later Pause and Resume calls with this control.
        storyboard.Begin(this, isControllable: true);
        _ambient.Add(storyboard); // paused and resumed by Run
    }

    // The moon's size follows the window (at most 32% of its width or 75% of its height), centred in the right part
    // of the window near the top, nudged a little low. Called on resize and at build.
    void Layout()
    {
        double width = ActualWidth, height = ActualHeight;
        if (!_built || width < 10 || height < 10 || _moon is null) return;
        // At 1920x1080 the moon is min(614.4, 810) = 614.4 px.
        var size = Math.Min(0.32 * width, 0.75 * height);
        _moon.Width = _moon.Height = size;
        // The moon is centred at 84% of the width; at 1920 wide its left edge is 1305.6.
        Canvas.SetLeft(_moon, width - 0.16 * width - size / 2);
        // The centre sits at 16% of the height, pushed down by 8% of the size. At 1080 high the
        // top is -85.2, so the moon is clipped above.
        Canvas.SetTop(_moon, 0.16 * height - size / 2 + 0.08 * size);
    }
}
