using BloodborneLauncher.Core;

namespace BloodborneLauncher.Tests;

/// <summary>A port folder laid out from the stand-ins in stubs/engine, each where Paths and its callers look for
/// it: the engine under engine/, its programs with .exe names and the run bit, the bundled Python as python.exe.</summary>
internal static class EngineFolder
{
    static readonly (string Stub, string Place)[] Layout =
    [
        ("bb-start.py", "engine/out/bb-start.exe"), ("bb-probe.py", "engine/out/bb-probe.exe"),
        ("bb-zstdpack.py", "engine/out/bb-zstdpack.exe"), ("bb-map-bake.py", "engine/out/bb-map-bake.exe"),
        ("bb-shader-lab.py", "engine/out/bb-shader-lab.exe"), ("python.sh", "engine/tools/python/python.exe"),
        ("saveedit_cli.py", "engine/scripts/saveedit_cli.py"), ("party_save_tool.py", "engine/scripts/party_save_tool.py"),
        ("randomizer.py", "randomizer/source/randomizer.py"), ("merger.py", "merger/source/merger.py"),
        ("generate_atlas_lite.py", "map-generator/generate_atlas_lite.exe"),
    ];

    /// <summary>Lays out a new port folder and points Paths.PortDir at it.</summary>
    public static string Make()
    {
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        // The repository root is the folder holding stubs/, above the test's output folder.
        while (!Directory.Exists(Path.Combine(stubs.FullName, "stubs", "engine"))) stubs = stubs.Parent!;
        var port = TestEnv.NewDir("port");
        foreach (var (stub, place) in Layout)
        {
            var to = Path.Combine(port, place);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(Path.Combine(stubs.FullName, "stubs", "engine", stub), to);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(to, (UnixFileMode)0b111_101_101);
        }
        // The parchment is the map generator's data, not a program: its presence is all MapPrep asks.
        File.WriteAllText(Path.Combine(port, "map-generator", "parchment.bbra"), "");
        Paths.PortDir = port;
        return port;
    }

    /// <summary>A game folder holding eboot.bin and the given files, each holding its own name.</summary>
    public static string Game(params string[] files)
    {
        var game = TestEnv.NewDir("game");
        foreach (var file in files.Append("eboot.bin"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, file))!);
            File.WriteAllText(Path.Combine(game, file), file);
        }
        return game;
    }

    /// <summary>Settings of their own, with the game folder set.</summary>
    public static LauncherSettings Settings(string game)
    {
        var s = new LauncherSettings(Path.Combine(TestEnv.NewDir("settings"), "settings.json"));
        s.Load();
        s.Set("game_dir", game);
        return s;
    }

    /// <summary>The file of one save slot in the form the stand-ins keep: a JSON hunter, solo or party.</summary>
    public static string SaveFile(string user, string kind, int slot)
    {
        var dir = Path.Combine(user, kind == "party" ? "savedata_party" : "savedata", "1", "CUSA03173", "SPRJ0005");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"userdata{slot:0000}");
    }

    public static void Save(string user, string kind, int slot, object hunter) =>
        File.WriteAllText(SaveFile(user, kind, slot), System.Text.Json.JsonSerializer.Serialize(hunter));
}
