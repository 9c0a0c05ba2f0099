using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Markup;

namespace BloodborneLauncher.Core;

/// Interface language catalogs – English sources, dictionary of translations
/// loaded from the embedded JSON resources under `Localization`.
/// A missing entry falls back to English.
public static class Localization
{
    public static readonly IReadOnlyList<(string Code, string Name)> Languages =
    [
        ("en", "English"), ("de", "Deutsch"), ("es", "Español"), ("fr", "Français"),
        ("it", "Italiano"), ("pl", "Polski"), ("pt-BR", "Português (Brasil)"), ("tr", "Türkçe"),
        ("ru", "Русский"), ("uk", "Українська"), ("ja", "日本語"), ("ko", "한국어"),
        ("zh-CN", "简体中文"), ("zh-TW", "繁體中文"),
    ];

    public static string Language { get; private set; } = "en";

    private static IReadOnlyDictionary<string, string> _strings = new Dictionary<string, string>();

    /// <summary>
    /// Returns null for English or an unknown code. A known code without a resource throws.
    /// </summary>
    public static IReadOnlyDictionary<string, string>? Catalog(string language)
    {
        // English is the code's source (requesting it directly resets to it).
        if (language == "en" || !Languages.Any(l => l.Code == language))
        {
            return null;
        }
        using Stream stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream($"BloodborneLauncher.Localization.{language}.json")
            ?? throw new InvalidOperationException($"Missing {language} translation resource.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    }

    public static void Initialize(string language)
    {
        var catalog = Catalog(language);
        // An unknown code resets to English rather than keeping the previous language.
        _strings = catalog ?? new Dictionary<string, string>();
        Language = catalog is null ? "en" : language;
    }

    /// Reads the saved language choice from the config file.
    public static void Initialize()
    {
        // English is set first, so any failure below leaves English instead of an earlier choice.
        Initialize("en");
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Paths.ConfigFile));
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ui_language", out var value)
                && value.ValueKind == JsonValueKind.String)
            {
                Initialize(value.GetString()!);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // keep English
        }
    }

    /// The translation of an English text, or the text itself when untranslated.
    public static string T(string text) =>
        _strings.TryGetValue(text, out string? value)
            ? value
            : text;

    /// <summary>
    /// The key is the format string with numbered placeholders. For example, F($"{n} games") looks
    /// up "{0} games". Translations must keep the same indexes, and arguments are formatted in the
    /// current culture.
    /// </summary>
    public static string F(FormattableString text) =>
        string.Format(CultureInfo.CurrentCulture, T(text.Format), text.GetArguments());
}

/// XAML markup extension: `Content="{loc:Tr Joining...}"`. The English
/// text is the key and the fallback.
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension(string text) : MarkupExtension
{
    /// <summary>
    /// Resolved once when the XAML loads. A later language change doesn't update the text.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Localization.T(text);
}
