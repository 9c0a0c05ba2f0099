/*
 * Checks bbport.ini and the launcher's settings through Setup, which points the engine folder and
 * BB_CONFIG at a new folder. Setup writes the given ini text and an empty settings file there and
 * loads both. The tests cover an ini edit that keeps the rest of the file, a settings code carried
 * to a second setup, the Discord status, and the save search.
 */
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

/// <summary>bbport.ini and the launcher's settings: read, changed, written, shared and restored.</summary>
public class SettingsTests
{
    /// <summary>An engine folder with a bbport.ini and a settings file of this test's own.</summary>
    private static (LauncherSettings Settings, IniFile Ini) Setup(string ini)
    {
        var dir = TestEnv.NewDir("settings");
        Paths.PortDir = dir;
        // Tests are not run in parallel, so each Setup replaces the previous test's engine folder
        // and ini path.
        Environment.SetEnvironmentVariable("BB_CONFIG", Path.Combine(dir, "bbport.ini"));
        File.WriteAllText(Paths.IniPath, ini);
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{}");
        var settings = new LauncherSettings(Path.Combine(dir, "settings.json"));
        settings.Load();
        var file = new IniFile();
        file.Load();
        return (settings, file);
    }

    [Fact]
    public void IniKeysAreReadChangedAndWrittenBackKeepingTheRestOfTheFile()
    {
        // "sharpness=0.4=x" checks that a line splits at its first '=', leaving "0.4=x" as the
        // value.
        var (_, ini) = Setup("# my notes\nupscaler = fsr3\nsharpness=0.4=x\n");
        Assert.Equal("fsr3", ini.Get("upscaler"));
        Assert.Equal("0.4=x", ini.Get("sharpness"));
        ini.Set("upscaler", "dlss");
        ini.Save();

        var text = File.ReadAllText(Paths.IniPath);
        Assert.Contains("# my notes", text);
        // Spaces are stripped before the check, so it holds however Save spaces the '='.
        Assert.Contains("sharpness=0.4=x", text.Replace(" ", ""));
        var again = new IniFile();
        again.Load();
        Assert.Equal("dlss", again.Get("upscaler"));
    }

    [Fact]
    public void ASettingsCodeCarriesTheControllerRemapAndRestoresIt()
    {
        var (s, ini) = Setup("upscaler=fsr3\n");
        // The jump input is the first input that is neither a menu input nor a map input.
        var jump = PadMap.Inputs.First(i => !PadMap.IsMenu(i) && !PadMap.IsMap(i));
        PadMap.Assign(ini, jump, "leftshoulder");
        s.Set("fps_mode", "120");
        var code = SharedSettings.ToCode(SharedSettings.Take(ini, s));
        Assert.StartsWith(SharedSettings.CodePrefix, code);

        // The second Setup moves the paths to a new folder, while the first ini object keeps its
        // values in memory for the comparison below.
        var (other, otherIni) = Setup("");
        // Parse finds the code even with other text in front of it.
        var shared = SharedSettings.Parse("here you go: " + code);
        Assert.Equal(SharedSettings.Part.Controls, SharedSettings.PartOf("pad." + jump));
        SharedSettings.Apply(shared, otherIni, other,
            new HashSet<SharedSettings.Part> { SharedSettings.Part.Settings, SharedSettings.Part.Controls });
        Assert.Equal(PadMap.Get(ini, jump), PadMap.Get(otherIni, jump));
        Assert.Equal("fsr3", otherIni.Get("upscaler"));
        Assert.Equal("120", other.Str("fps_mode"));
    }

    [Fact]
    public void TheDiscordStatusOfferedGivesTheLookThatIsShown()
    {
        var (s, _) = Setup("");
        // With an app id set, the first offered status gives a look, and "off" gives none.
        s.Set("discord_app_id", "123456789012345678");
        s.Set("discord_status", DiscordPresence.Names[0].Value);
        Assert.NotNull(DiscordPresence.LookOf(s));
        s.Set("discord_status", "off");
        Assert.Null(DiscordPresence.LookOf(s));
    }

    [Fact]
    public void TheSaveSearchPassesOverTheLaunchersOwnBackups()
    {
        var root = TestEnv.NewDir("saves");
        string Save(params string[] parts)
        {
            // The spread puts the given parts between the root and SPRJ0005.
            var dir = Path.Combine([root, .. parts, "SPRJ0005"]);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "userdata0000"), "save");
            return dir;
        }
        var real = Save("savedata", "1", "CUSA00207");
        // A save under the launcher's save_backups folder is passed over, so Find returns only the
        // real one.
        Save("save_backups", "savedata_party", "20260101-120000-replaced-by-import");
        Assert.Equal([real], SaveImport.Find(root, "test").Select(f => f.Dir));
    }
}
