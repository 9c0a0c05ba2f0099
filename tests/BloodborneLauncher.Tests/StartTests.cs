using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

/// <summary>The Core steps of the program's start and of Play.</summary>
public class StartTests
{
    [Fact]
    public void PlayIsRefusedWithoutAnEngineFolder()
    {
        // Workspace.StartGame hands back this refusal; it is called on the runner here because
        // StartGame logs through WPF's dispatcher, which the test host cannot load.
        var ws = Workspace.Current;
        ws.Ini.Set("chalice_glyphdb", "0"); // no glyph catalogue refresh from the network
        Paths.PortDir = TestEnv.NewDir("no-engine");
        Assert.StartsWith("The engine folder is not set.", ws.Game.Start(ws.Settings));
        Assert.False(ws.Game.Running);
    }

    [Fact]
    public void TheSavedInterfaceLanguageIsReadAtStart()
    {
        var settings = new LauncherSettings();
        settings.Load();
        try
        {
            settings.Set("ui_language", "de");
            settings.Save();
            Localization.Initialize();
            Assert.Equal("de", Localization.Language);
            Assert.NotEqual("Choose the game folder first", Localization.T("Choose the game folder first"));
        }
        finally { Localization.Initialize("en"); }
    }
}
