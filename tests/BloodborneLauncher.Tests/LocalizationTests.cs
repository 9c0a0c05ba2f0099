/*
 * Checks that each listed language other than English loads a catalog that translates a sample
 * status string, and that an unknown code falls back to English. The chosen language is global, so
 * both tests end by setting English again.
 */
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class LocalizationTests
{
    /// <summary>
    /// English is left out because the test expects a translation that differs from its source
    /// string, and English T returns its input unchanged.
    /// </summary>
    public static TheoryData<string> Codes => new(Localization.Languages.Select(l => l.Code).Where(c => c != "en"));

    [Theory, MemberData(nameof(Codes))]
    public void EachListedLanguageLoadsItsCatalog(string code)
    {
        const string status = "Choose the game folder first";
        try
        {
            Localization.Initialize(code);
            Assert.Equal(code, Localization.Language);
            var catalog = Localization.Catalog(code)!;
            Assert.Equal(catalog[status], Localization.T(status));
            Assert.NotEqual(status, Localization.T(status));
            // Every catalog covers the same strings.
            Assert.Equal(Localization.Catalog("de")!.Keys.Order(), catalog.Keys.Order());
        }
        finally { Localization.Initialize("en"); }
    }

    [Fact]
    public void AnUnknownCodeResetsToEnglish()
    {
        Localization.Initialize("de");
        Localization.Initialize("xx");
        Assert.Equal("en", Localization.Language);
        Assert.Equal("Play", Localization.T("Play"));
        Localization.Initialize("en");
    }
}
