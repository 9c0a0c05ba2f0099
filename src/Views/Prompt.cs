using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using static BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Views;

using Button = Wpf.Ui.Controls.Button;
using PasswordBox = Wpf.Ui.Controls.PasswordBox;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

/// <summary>
/// The program's message and input dialogs, drawn as the launcher's own cards rather than
/// system message boxes. Every one is modal; closing it (Escape or Alt+F4) counts as no answer.
/// </summary>
public static class Prompt
{
    /// <summary>One input line of <see cref="Ask"/> or <see cref="Secret"/>. A required field
    /// keeps the OK button off while it holds only spaces.</summary>
    public sealed class Field(string label, string value = "", string placeholder = "", bool multiline = false, bool required = false)
    {
        internal string Label => label;
        internal string Value => value;
        internal string Placeholder => placeholder;
        internal bool Multiline => multiline;
        internal bool Required => required;
    }

    public static void Tell(string title, string text) => new QuestionWindow(title, text, [T("OK")]).Answer();

    /// <summary>True only when <paramref name="yes"/> was pressed.</summary>
    public static bool Confirm(string title, string text, string yes) =>
        new QuestionWindow(title, text, [T("Cancel"), yes]).Answer() == 1;

    /// <summary>As <see cref="Confirm(string, string, string)"/>, with a link under the text.</summary>
    public static bool Confirm(string title, string text, string yes, string linkText, string url) =>
        new QuestionWindow(title, text, [T("Cancel"), yes], linkText, url).Answer() == 1;

    /// <summary>The index of the button pressed, or -1 when the dialog was closed.</summary>
    public static int Choose(string title, string text, params string[] buttons) =>
        new QuestionWindow(title, text, buttons).Answer();

    /// <summary>As <see cref="Choose"/>; the link takes the place of <c>{link}</c> in the text.</summary>
    public static int ChooseWithLink(string title, string text, string linkText, string url, params string[] buttons) =>
        new QuestionWindow(title, text, buttons, linkText, url).Answer();

    /// <summary>The fields' texts in their order, or null when cancelled.</summary>
    public static string[]? Ask(string title, string? text, params Field[] fields)
    {
        var window = new QuestionWindow(title, text, [T("Cancel"), T("OK")]);
        var boxes = fields.Select(field =>
        {
            var box = new TextBox { Text = field.Value, PlaceholderText = field.Placeholder, PlaceholderEnabled = true };
            if (field.Multiline)
            {
                box.AcceptsReturn = true;
                box.TextWrapping = TextWrapping.Wrap;
                box.MinHeight = 90;
                box.MaxHeight = 220;
                box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
            window.Add(field.Label, box, field.Required, () => box.Text);
            box.TextChanged += (_, _) => window.Check();
            return box;
        }).ToList();
        return window.Answer() == 1 ? boxes.Select(b => b.Text).ToArray() : null;
    }

    /// <summary>The password typed, untrimmed, or null when cancelled.</summary>
    public static string? Secret(string title, string text, Field field, string ok)
    {
        var window = new QuestionWindow(title, text, [T("Cancel"), ok]);
        var box = new PasswordBox { Password = field.Value, PlaceholderText = field.Placeholder, PlaceholderEnabled = true };
        window.Add(field.Label, box, field.Required, () => box.Password);
        box.PasswordChanged += (_, _) => window.Check();
        return window.Answer() == 1 ? box.Password : null;
    }

    /// <summary>The card every prompt is shown in: title, text, optional fields, and a row of
    /// buttons whose last one is the default.</summary>
    private sealed class QuestionWindow : Window
    {
        private readonly StackPanel _fields = new();
        private readonly List<Button> _buttons = [];
        private readonly List<Func<string>> _required = [];
        private UIElement? _first;
        private int _pressed = -1;

        public QuestionWindow(string title, string? text, string[] buttons, string? linkText = null, string? url = null)
        {
            // A dialog opened from another dialog belongs to that one, so it never hides behind
            // it. WPF throws for an owner that has not been shown, hence the checks.
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? Application.Current?.MainWindow;
            Owner = owner is { IsLoaded: true, IsVisible: true, WindowState: not WindowState.Minimized } ? owner : null;
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            ShowInTaskbar = Owner == null;
            Title = title;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            UseLayoutRounding = true;
            // Borderless and clear, like the presets window: the 24 margin leaves room for the
            // card's shadow.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            SizeToContent = SizeToContent.WidthAndHeight;
            SetResourceReference(FontFamilyProperty, "UiFont");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");

            var stack = new StackPanel { Width = 460 };
            var heading = LauncherPage.Text(title, "PageTitle");
            heading.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(heading);
            if (text != null)
                stack.Children.Add(new ScrollViewer
                {
                    Content = Message(text, linkText, url), MaxHeight = 420,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0),
                });
            stack.Children.Add(_fields);

            var footer = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            for (int i = 0; i < buttons.Length; i++)
            {
                int index = i;
                bool last = i == buttons.Length - 1;
                var button = new Button
                {
                    Content = buttons[i], MinWidth = 90, Margin = new Thickness(8, 0, 0, 0), IsDefault = last,
                    Appearance = last ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary,
                };
                button.Click += (_, _) => { _pressed = index; Close(); };
                _buttons.Add(button);
                footer.Children.Add(button);
            }
            stack.Children.Add(footer);

            var card = new Border
            {
                Margin = new Thickness(24), Padding = new Thickness(22, 20, 22, 18),
                CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Child = stack,
                Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Direction = 270, Opacity = 0.55, Color = Colors.Black },
            };
            card.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "DialogStrokeBrush");
            // With no title bar, the card itself moves the window.
            card.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Border or StackPanel) DragMove(); };
            Content = card;

            // Escape closes without an answer even when no button is a cancel button.
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
            Loaded += (_, _) => (_first ?? _buttons.LastOrDefault())?.Focus();
            UiScale.Attach(this, false, true);
        }

        /// <summary>The text, with the link in place of {link} or on its own line below.</summary>
        private static TextBlock Message(string text, string? linkText, string? url)
        {
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
            block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            if (url == null)
            {
                block.Text = text;
                return block;
            }
            var link = new Hyperlink(new Run(linkText));
            link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
            link.Click += (_, _) =>
            {
                // Nothing registered to open web addresses leaves the dialog as it is.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { }
            };
            int at = text.IndexOf("{link}", StringComparison.Ordinal);
            if (at >= 0)
            {
                block.Inlines.Add(new Run(text[..at]));
                block.Inlines.Add(link);
                block.Inlines.Add(new Run(text[(at + "{link}".Length)..]));
            }
            else
            {
                block.Inlines.Add(new Run(text));
                block.Inlines.Add(new LineBreak());
                block.Inlines.Add(new LineBreak());
                block.Inlines.Add(link);
            }
            return block;
        }

        /// <summary>Adds a labelled input under the text; <paramref name="read"/> gives its text
        /// for the required check.</summary>
        public void Add(string label, Control input, bool required, Func<string> read)
        {
            var name = LauncherPage.Text(label, "RowTitle");
            name.Margin = new Thickness(0, 14, 0, 6);
            _fields.Children.Add(name);
            _fields.Children.Add(input);
            _first ??= input;
            if (required) _required.Add(read);
            Check();
        }

        /// <summary>The default button is on only while every required field holds text.</summary>
        public void Check() => _buttons[^1].IsEnabled = _required.All(read => read().Trim().Length > 0);

        public int Answer()
        {
            ShowDialog();
            return _pressed;
        }
    }
}
