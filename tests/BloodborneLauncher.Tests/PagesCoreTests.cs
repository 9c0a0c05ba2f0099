using System.IO.Compression;
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

/// <summary>The Core paths behind the Mods page's patches, the Launcher page's shader cache and the
/// enemy picker.</summary>
public class PagesCoreTests
{
    [Fact]
    public void EnemyCatalogSplitsByKindAndByWholeAreaName()
    {
        var all = EnemyCatalog.All;
        // One box per model: no model twice.
        Assert.Equal(all.Length, all.Select(e => e.Model).Distinct().Count());
        // The kind filter's regular (1) and difficult (2) share the catalog between them.
        var difficult = all.Where(e => e.Difficult).Select(e => e.Model).ToList();
        Assert.Contains(1000, difficult);
        Assert.DoesNotContain(1050, difficult);
        // The area filter takes a whole area name: a part of one matches nothing.
        var oldYharnam = all.Where(e => e.Areas.Contains("Old Yharnam")).Select(e => e.Model).ToList();
        Assert.Contains(1090, oldYharnam);
        Assert.DoesNotContain(1001, oldYharnam);
        Assert.DoesNotContain(all, e => e.Areas.Contains("Yahar'gul"));
    }

    [Fact]
    public void PatchesTurnedOnAndOffAreSavedAndReadBack()
    {
        Paths.PortDir = TestEnv.NewDir("port");
        var dir = TestEnv.NewDir("patches");
        File.WriteAllText(Path.Combine(dir, "mine.xml"), """
            <Patch>
              <Metadata Name="Quiet" AppVer="1.09" isEnabled="true"><PatchList><Line Type="bytes" Address="0x100" Value="90"/></PatchList></Metadata>
              <Metadata Name="Loud" AppVer="1.09"/>
              <Metadata Name="Old" AppVer="1.08"/>
            </Patch>
            """);
        var patches = Patches.Discover(dir);
        // Only patches for the game's 1.09 are offered.
        Assert.Equal(new[] { "mine.xml/Quiet", "mine.xml/Loud" }, patches.Select(p => p.Key));
        Assert.Equal(new[] { true, false }, patches.Select(p => Patches.IsOn(p, Patches.LoadProfile())));

        // The page saves the whole shown list on each toggle.
        Patches.Save(patches.Select(p => (p, !p.DefaultOn)));
        var profile = Patches.LoadProfile();
        Assert.Equal(new[] { false, true }, Patches.Discover(dir).Select(p => Patches.IsOn(p, profile)));

        // Back at their defaults, they leave the file: only departures are kept.
        Patches.Save(patches.Select(p => (p, p.DefaultOn)));
        Assert.Equal(0, Patches.LoadProfile().Enabled.Count + Patches.LoadProfile().Disabled.Count);
    }

    [Fact]
    public void ShaderCacheNeedsTheLabForACatalogAndTakesAWholeCacheFromTheSameEngine()
    {
        // The sender's cache: two pipelines, the card's stamp and a file that is not the engine's.
        Paths.PortDir = TestEnv.NewDir("sender");
        var theirs = Path.Combine(ShaderCacheShare.CacheDir, "CUSA03173");
        Directory.CreateDirectory(theirs);
        foreach (var name in new[] { "a.key", "a.spv", "b.key", "b.meta", "profile.bin", "notes.log" })
            File.WriteAllText(Path.Combine(theirs, name), name);
        File.WriteAllText(Path.Combine(ShaderCacheShare.CacheDir, "engine.txt"), "engine 1\n");

        // A catalog is written by the engine's shader lab, which this folder lacks.
        var catalog = Path.Combine(TestEnv.NewDir("export"), "catalog.zip");
        Assert.Contains("shader lab", Assert.Throws<InvalidOperationException>(() => ShaderCacheShare.Export(catalog)).Message);
        Assert.False(File.Exists(catalog));

        // A whole cache travels as the folder with its engine.txt.
        var zip = Path.Combine(TestEnv.NewDir("share"), "cache.zip");
        ZipFile.CreateFromDirectory(ShaderCacheShare.CacheDir, zip);
        Assert.False(ShaderCacheShare.IsCatalog(zip));

        // The receiver: the same engine and card, with a cache of its own.
        Paths.PortDir = TestEnv.NewDir("receiver");
        var mine = Path.Combine(ShaderCacheShare.CacheDir, "CUSA03173");
        Directory.CreateDirectory(mine);
        File.WriteAllText(Path.Combine(mine, "old.key"), "old");
        File.WriteAllText(Path.Combine(mine, "profile.bin"), "profile.bin");
        File.WriteAllText(Path.Combine(ShaderCacheShare.CacheDir, "engine.txt"), "engine 1\n");
        Assert.Equal(2, ShaderCacheShare.Import(zip));
        Assert.Equal(2, ShaderCacheShare.Pipelines(mine));
        Assert.False(File.Exists(Path.Combine(mine, "notes.log")));
        Assert.True(File.Exists(Path.Combine(ShaderCacheShare.CacheDir, "CUSA03173.bak", "old.key")));

        // Another engine's cache is refused.
        File.WriteAllText(Path.Combine(ShaderCacheShare.CacheDir, "engine.txt"), "engine 2\n");
        Assert.Throws<InvalidOperationException>(() => ShaderCacheShare.Import(zip));
    }
}
