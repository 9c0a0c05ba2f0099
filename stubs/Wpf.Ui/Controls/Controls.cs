// Stand-in for the WPF-UI package (not served here): the controls the launcher uses, each the WPF
// control it extends with the few properties the launcher sets. Their looks are in Themes/Generic.xaml.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: System.Windows.Markup.XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>
/// WPF-UI's ControlAppearance has more values than these four, such as Info, Success and Caution.
/// XAML that names one of those fails against this stub but not against the package.
/// </summary>
public enum ControlAppearance { Primary, Secondary, Transparent, Danger }

public enum InfoBarSeverity { Informational, Success, Warning, Error }

/// <summary>A button with an optional icon before its content, and a look picked by Appearance.</summary>
public class Button : System.Windows.Controls.Button
{
    static Button() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(Button), new PropertyMetadata(null));
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));
    public static readonly DependencyProperty MouseOverBackgroundProperty = DependencyProperty.Register(
        nameof(MouseOverBackground), typeof(Brush), typeof(Button), new PropertyMetadata(null));
    public static readonly DependencyProperty PressedBackgroundProperty = DependencyProperty.Register(
        nameof(PressedBackground), typeof(Brush), typeof(Button), new PropertyMetadata(null));
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(Button), new PropertyMetadata(new CornerRadius(4)));

    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
    public Brush? MouseOverBackground { get => (Brush?)GetValue(MouseOverBackgroundProperty); set => SetValue(MouseOverBackgroundProperty, value); }
    public Brush? PressedBackground { get => (Brush?)GetValue(PressedBackgroundProperty); set => SetValue(PressedBackgroundProperty, value); }
    public CornerRadius CornerRadius { get => (CornerRadius)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
}

/// <summary>A text box with a placeholder shown while empty, an optional icon and a clear button.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    static TextBox() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(""));
    public static readonly DependencyProperty PlaceholderEnabledProperty = DependencyProperty.Register(
        nameof(PlaceholderEnabled), typeof(bool), typeof(TextBox), new PropertyMetadata(true));
    public static readonly DependencyProperty ClearButtonEnabledProperty = DependencyProperty.Register(
        nameof(ClearButtonEnabled), typeof(bool), typeof(TextBox), new PropertyMetadata(true));
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(TextBox), new PropertyMetadata(null));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    public bool PlaceholderEnabled { get => (bool)GetValue(PlaceholderEnabledProperty); set => SetValue(PlaceholderEnabledProperty, value); }
    public bool ClearButtonEnabled { get => (bool)GetValue(ClearButtonEnabledProperty); set => SetValue(ClearButtonEnabledProperty, value); }
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_ClearButton") is System.Windows.Controls.Button clear)
            clear.Click += (_, _) => { Clear(); Focus(); };
    }
}

/// <summary>A password box with a placeholder. WPF's own PasswordBox is sealed, so this one holds
/// it and passes Password and PasswordChanged through.</summary>
public class PasswordBox : ContentControl
{
    private readonly System.Windows.Controls.PasswordBox _box = new() { VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBlock _placeholder = new() { IsHitTestVisible = false, Opacity = 0.6, Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };

    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(PasswordBox), new PropertyMetadata("", (d, _) => ((PasswordBox)d).ShowPlaceholder()));
    public static readonly DependencyProperty PlaceholderEnabledProperty = DependencyProperty.Register(
        nameof(PlaceholderEnabled), typeof(bool), typeof(PasswordBox), new PropertyMetadata(true, (d, _) => ((PasswordBox)d).ShowPlaceholder()));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    public bool PlaceholderEnabled { get => (bool)GetValue(PlaceholderEnabledProperty); set => SetValue(PlaceholderEnabledProperty, value); }

    public event RoutedEventHandler? PasswordChanged;

    /// <summary>
    /// Here Password is a plain property that reads and writes the inner WPF box, so it cannot be
    /// bound or set by a style. WPF-UI's Password is a dependency property.
    /// </summary>
    public string Password { get => _box.Password; set => _box.Password = value; }

    /// <summary>
    /// In WPF-UI, PasswordBox derives from its own TextBox and so has the icon and clear button
    /// too. This one is a ContentControl whose content is a grid holding the WPF box with a
    /// TextBlock over it, so it has only the placeholder.
    /// </summary>
    public PasswordBox()
    {
        var grid = new Grid();
        grid.Children.Add(_box);
        grid.Children.Add(_placeholder);
        Content = grid;
        _box.PasswordChanged += (_, e) => { ShowPlaceholder(); PasswordChanged?.Invoke(this, e); };
        ShowPlaceholder();
    }

    private void ShowPlaceholder()
    {
        _placeholder.Text = PlaceholderText;
        _placeholder.Visibility = PlaceholderEnabled && _box.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

/// <summary>An on/off switch: a ToggleButton drawn as a track with a knob.</summary>
public class ToggleSwitch : ToggleButton
{
    static ToggleSwitch() => DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
}

/// <summary>A bar with a title and a message, coloured by its severity, shown while IsOpen.</summary>
public class InfoBar : ContentControl
{
    static InfoBar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoBar), new FrameworkPropertyMetadata(typeof(InfoBar)));

    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(InfoBar), new PropertyMetadata(false));
    public static readonly DependencyProperty IsClosableProperty = DependencyProperty.Register(
        nameof(IsClosable), typeof(bool), typeof(InfoBar), new PropertyMetadata(true));
    public static readonly DependencyProperty SeverityProperty = DependencyProperty.Register(
        nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar), new PropertyMetadata(InfoBarSeverity.Informational));
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(InfoBar), new PropertyMetadata(""));
    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(InfoBar), new PropertyMetadata(""));

    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }
    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Message { get => (string)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_CloseButton") is System.Windows.Controls.Button close)
            close.Click += (_, _) => IsOpen = false;
    }
}

/// <summary>A card: a rounded panel around its content.</summary>
public class Card : ContentControl
{
    static Card() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
}

/// <summary>A ring that fills to Progress (0-100), or spins while IsIndeterminate.</summary>
public class ProgressRing : Control
{
    public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.Register(
        nameof(IsIndeterminate), typeof(bool), typeof(ProgressRing),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((ProgressRing)d).Spin()));
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(ProgressRing), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public bool IsIndeterminate { get => (bool)GetValue(IsIndeterminateProperty); set => SetValue(IsIndeterminateProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    private readonly RotateTransform _turn = new();

    public ProgressRing()
    {
        RenderTransform = _turn;
        RenderTransformOrigin = new Point(0.5, 0.5);
        SetResourceReference(ForegroundProperty, "AccentFillColorDefaultBrush");
    }

    private void Spin()
    {
        if (IsIndeterminate)
            _turn.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
        else
            _turn.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        double thickness = Math.Max(2, size / 8), r = (size - thickness) / 2;
        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        double sweep = IsIndeterminate ? 90 : Math.Clamp(Progress, 0, 100) * 3.6;
        var pen = new Pen(Foreground, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        if (sweep >= 360) { dc.DrawEllipse(null, pen, centre, r, r); return; }
        if (sweep <= 0) return;
        Point At(double degrees) => new(centre.X + r * Math.Sin(degrees * Math.PI / 180), centre.Y - r * Math.Cos(degrees * Math.PI / 180));
        var figure = new PathFigure { StartPoint = At(0) };
        figure.Segments.Add(new ArcSegment(At(sweep), new Size(r, r), 0, sweep > 180, SweepDirection.Clockwise, true));
        dc.DrawGeometry(null, pen, new PathGeometry([figure]));
    }
}

/// <summary>An icon: the glyph of its Symbol drawn from the system's icon font, bolder when Filled.</summary>
public class SymbolIcon : Control
{
    static SymbolIcon() => DefaultStyleKeyProperty.OverrideMetadata(typeof(SymbolIcon), new FrameworkPropertyMetadata(typeof(SymbolIcon)));

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(default(SymbolRegular), (d, e) => d.SetValue(GlyphPropertyKey, char.ConvertFromUtf32((int)e.NewValue))));
    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(
        nameof(Filled), typeof(bool), typeof(SymbolIcon), new PropertyMetadata(false));
    private static readonly DependencyPropertyKey GlyphPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(Glyph), typeof(string), typeof(SymbolIcon), new PropertyMetadata(""));
    public static readonly DependencyProperty GlyphProperty = GlyphPropertyKey.DependencyProperty;

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
    public bool Filled { get => (bool)GetValue(FilledProperty); set => SetValue(FilledProperty, value); }
    public string Glyph => (string)GetValue(GlyphProperty);
}

/// <summary>WPF-UI's message box window; the launcher names it only in aliases.</summary>
public class MessageBox : Window { }

/// <summary>Which of a message box's buttons closed it.</summary>
public enum MessageBoxResult { None, Primary, Secondary }
