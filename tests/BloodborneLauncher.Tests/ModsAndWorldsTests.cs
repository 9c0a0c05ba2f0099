using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

/// <summary>The Core paths behind the Mods page's list and the Randomizer page's options.</summary>
public class ModsAndWorldsTests
{
    [Fact]
    public void ModsKeepTheirSavedOrderAndShowTheFileTwoOfThemShare()
    {
        Paths.PortDir = TestEnv.NewDir("port");
        var root = TestEnv.NewDir("mods");
        foreach (var file in new[] { "Alpha/dvdroot_ps4/param/shared.bin", "Alpha/dvdroot_ps4/param/own.bin", "Beta/param/shared.bin" })
        {
            var path = Path.Combine(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "x");
        }
        // Mods with no saved order come in name order, turned on.
        Assert.Equal(new Mods.Entry[] { new("Alpha", true), new("Beta", true) }, Mods.Load(root));
        Mods.Save([new("Beta", true), new("Alpha", false)]);
        Assert.Equal(new Mods.Entry[] { new("Beta", true), new("Alpha", false) }, Mods.Load(root));

        // Both layouts name the shared file alike; the mod's own file is no clash.
        var clashes = Mods.Conflicts(root, ["Beta", "Alpha"]);
        Assert.Equal(new[] { "param/shared.bin" }, clashes["Alpha"].Single(c => c.With == "Beta").Examples);
        Assert.Equal("Alpha", clashes["Beta"].Single().With);
    }

    [Fact]
    public void RandomizerOptionsGiveACodeThatReadsBackTheSame()
    {
        var options = Randomizer.Standard(0xC0FFEE) with
        {
            Chance = 35, Scaling = "off", Rewards = "replacement", Headroom = 150, Bosses = true, WitchMix = true,
            StarterGuns = 3, BellMaidens = "difficult", BossesAsEnemies = true, BossEnemyHp = 12,
            Exclude = [2000, 1000], IncludeOnly = [1060],
        };
        var code = Randomizer.ToCode(options);
        Assert.NotNull(code);
        var (back, hidden) = Randomizer.FromCode(WorldCode.Decode(code!));
        Assert.False(hidden);
        // The lists come back sorted, as the code keeps them.
        Assert.Equal(new[] { 1000, 2000 }, back.Exclude);
        Assert.Equal(new[] { 1060 }, back.IncludeOnly!);
        Assert.Equal(options with { Exclude = back.Exclude, IncludeOnly = back.IncludeOnly }, back);
        // A code holds a 32-bit seed: a larger one has none.
        Assert.Null(Randomizer.ToCode(options with { Seed = 1UL << 32 }));
    }
}
