/*
 * Checks that launcher choices reach what the game reads: the environment GameEnvironment.Build
 * gives, the bbport.ini text that bindings, control profiles and hardware recommendations write, a
 * curated mod manifest's versions, and the trophy log's points. Setup gives each test a fresh
 * folder and points Paths.PortDir and BB_CONFIG at it before either file is loaded, so tests never
 * share settings or ini state.
 */
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class GameStartTests
{
    /// <summary>An engine folder, a bbport.ini and a settings file of this test's own.</summary>
    private static (LauncherSettings Settings, IniFile Ini) Setup(string settingsJson = "{}")
    {
        var dir = TestEnv.NewDir("game");
        Paths.PortDir = dir;
        // The variable is process-wide and stays set after the test; each later Setup overwrites
        // it with its own folder.
        Environment.SetEnvironmentVariable("BB_CONFIG", Path.Combine(dir, "bbport.ini"));
        // Written before Load so the settings read back exactly this JSON; the default "{}" is an
        // object with no keys.
        File.WriteAllText(Path.Combine(dir, "settings.json"), settingsJson);
        var settings = new LauncherSettings(Path.Combine(dir, "settings.json"));
        settings.Load();
        var ini = new IniFile();
        ini.Load();
        return (settings, ini);
    }

    private static ControlDef Control(string name) => InputMap.Controls.First(c => c.Name == name);

    [Fact]
    public void TheGameGetsTheChangedSwitchesAndExpSettingsAndTheExtraVariablesWin()
    {
        var (s, _) = Setup("""
            {"env:BB_SKIP_GAME_CHECK": "1", "env:BB_INTEL_TONEMAP_FIX": "1", "exp_camera_easing": true,
             "extra_env": "BB_INTEL_TONEMAP_FIX=0 BB_FPS=45", "present_mode": "Fifo", "mute_unfocused": true}
            """);
        // Two sources set BB_INTEL_TONEMAP_FIX here: the "env:" key gives "1" and extra_env gives
        // "0". The expected "0" shows extra_env wins. BB_FPS shows extra_env can also add a
        // variable nothing else sets, and exp_camera_easing shows up as BB_CAMERA_FIX.
        var env = GameEnvironment.Build(s, true);
        Assert.Equal("1", env["BB_SKIP_GAME_CHECK"]);
        Assert.Equal("1", env["BB_CAMERA_FIX"]);
        Assert.Equal("0", env["BB_INTEL_TONEMAP_FIX"]);
        Assert.Equal("45", env["BB_FPS"]);
        // A Display-page choice as stored, an Engine-page switch as "1".
        Assert.Equal("Fifo", env["BB_PRESENT_MODE"]);
        Assert.Equal("1", env["BB_MUTE_UNFOCUSED"]);
    }

    [Fact]
    public void AReboundKeyIsWrittenToTheIniAndResetTakesItOut()
    {
        var (_, ini) = Setup();
        // Assign with a key leaves blood_vial bound to G alone, as the "bind.blood_vial=G" line
        // below shows.
        Bindings.Assign(ini, Control("blood_vial"), "G");
        // A mouse input takes the mouse one's place and the key stays.
        Bindings.Assign(ini, Control("transform"), "Mouse5");
        // An empty list is saved as "none" rather than dropped, so a cleared control stays
        // distinct from one left at its default.
        Bindings.Set(ini, Control("walk"), []);
        ini.Save();
        var text = File.ReadAllText(Paths.IniPath);
        Assert.Contains("bind.blood_vial=G", text);
        Assert.Contains("bind.transform=C, Mouse5", text);
        Assert.Contains("bind.walk=none", text);
        Assert.Empty(Bindings.Get(ini, Control("walk")));

        // After ResetAll no "bind." line is left in the file, so every control is back to its
        // default.
        Bindings.ResetAll(ini);
        ini.Save();
        Assert.DoesNotContain("bind.", File.ReadAllText(Paths.IniPath));
        Assert.True(Bindings.IsDefault(ini, Control("blood_vial")));
    }

    [Fact]
    public void AControlProfileSavedAndAppliedRoundTripsTheBindings()
    {
        var (s, ini) = Setup();
        Bindings.Assign(ini, Control("attack"), "Mouse4");
        Bindings.Set(ini, Control("gestures"), []);
        // The profile is built from the bindings as they are now; Save returns the path of the
        // file it wrote, which the next line reads.
        var profile = new ControlProfiles.Profile("Mine", "", "", ControlProfiles.Current(ini));
        Assert.Contains("\"attack\": \"Mouse4\"", File.ReadAllText(ControlProfiles.Save(profile)));

        // Resetting first means the equality below can only hold if Apply put the bindings back.
        Bindings.ResetAll(ini);
        ControlProfiles.Apply(s, ini, profile);
        Assert.Equal(profile.Bindings, ControlProfiles.Current(ini));
        Assert.Equal("Mine", s.Str("controls_profile"));
    }

    [Fact]
    public void TheRecommendationForAMachineIsWrittenToTheIniByApply()
    {
        var (s, ini) = Setup();
        // 32L << 30 is 32 GiB of RAM; the line further down swaps in 8L << 30, which is 8 GiB.
        var pc = new Hardware("NVIDIA GeForce RTX 4070", 3840, 2160, 32L << 30);
        foreach (var change in pc.Recommend(s, ini, "quality")) change.Apply();
        ini.Save();
        var text = File.ReadAllText(Paths.IniPath);
        Assert.Contains("output_res=3840x2160", text);
        Assert.Contains("upscaler=dlss", text);
        // Quality, a step lower above 1440p.
        Assert.Contains("preset=2", text);
        // Once every change has been applied, asking again proposes nothing.
        Assert.Empty(pc.Recommend(s, ini, "quality"));
        // With 8 GB the scene is kept within 1080p: 3840x2160 at x2.
        Assert.Equal("Performance (x2)", Assert.Single((pc with { RamBytes = 8L << 30 }).Recommend(s, ini, "quality")).To);
    }

    [Fact]
    public void AManifestGivesItsVersionsAndOneWithoutVersionsIsNone()
    {
        // Builds one version entry; the hash letter is uppercase for 1.0, and the check below
        // expects it back lowercase.
        string Version(string v, char hash) =>
            $$"""{"version": "{{v}}", "url": "https://mods.test/{{v}}.zip", "sha256": "{{new string(hash, 64)}}", "size": 10, "content": "{{new string('c', 64)}}"}""";
        var manifest = CuratedMods.ParseManifest($$"""{"name": "Nocturne", "versions": [{{Version("1.0", 'A')}}, {{Version("1.1", 'b')}}]}""");
        Assert.NotNull(manifest);
        Assert.Equal(2, manifest.Versions.Count);
        Assert.Equal(new string('a', 64), manifest.Versions[0].Sha256);
        Assert.Equal("1.1", manifest.NewestFor(new Version(1, 0, 0)).Version);

        // A manifest with no versions parses to null, while one with no name and a version lacking
        // its fields throws FormatException.
        Assert.Null(CuratedMods.ParseManifest("""{"name": "Nocturne", "versions": []}"""));
        Assert.Throws<FormatException>(() => CuratedMods.ParseManifest("""{"versions": [{"version": "1.0"}]}"""));
    }

    [Fact]
    public void TheTrophyLogGivesTheUnlockedTrophiesWithTheirPoints()
    {
        var user = TestEnv.NewDir("trophies");
        // Each log line holds a trophy number and a second number; 14 comes before 1 in the file,
        // so the keys are sorted before they are compared.
        File.WriteAllText(Path.Combine(user, TrophyTracker.LogName), "14 1700000000\n1 1700000100\n");
        var trophies = new TrophyTracker();
        trophies.SetUserDir(user);
        Assert.Equal([1, 14], trophies.Unlocked.Keys.Order());
        // A gold and a bronze.
        Assert.Equal(90 + 15, trophies.EarnedPoints);
    }
}
