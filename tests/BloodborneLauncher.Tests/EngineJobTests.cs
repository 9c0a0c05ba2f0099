using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

/// <summary>The launcher's jobs, each through its own Core code, against the engine's stand-ins (stubs/engine).</summary>
public class EngineJobTests
{
    [Fact]
    public async Task GameStartedByWorkspacesRunnerReportsStatusTrophyAndSessionAndStops_WpfTimerLogAndChildSnapshotAreWindowsOnly()
    {
        EngineFolder.Make();
        // Workspace.StartGame saves and logs through WPF's timer and dispatcher, which only Windows has: the start
        // is taken here at the call it makes, its GameRunner's Start, with each line handed on to the trophies and
        // the session as Initialise's output timer does.
        var ws = Workspace.Current;
        ws.Settings.Load();
        // GameRunner reads this from Workspace.Current; off, the launch asks no server for the Chalice glyphs.
        ws.Ini.Set("chalice_glyphdb", "0");
        var game = EngineFolder.Game();
        ws.Settings.Set("game_dir", game);
        // Frame statistics on, as the Extra variables box gives it.
        ws.Settings.Set("extra_env", "BB_FRAME_STATS=1");
        var user = GameEnvironment.UserDir(ws.Settings);
        EngineFolder.Save(user, "solo", 0, new { name = "Eileen", level = 52, echoes = 12480, insight = 9, map = "18000000" });
        File.WriteAllText(Path.Combine(user, TrophyTracker.LogName), "1 100\n");
        ws.Trophies.SetUserDir(user);

        var session = new SessionStats();
        var unlocked = new List<int>();
        var probe = 0;
        var exited = new TaskCompletionSource<int>();
        ws.Game.Output += line =>
        {
            lock (unlocked) { unlocked.AddRange(ws.Trophies.Observe(line)); session.Observe(line); }
            if (Regex.Match(line, @"started bb-probe \(pid (\d+)\)") is { Success: true } m) probe = int.Parse(m.Groups[1].Value);
        };
        ws.Game.Exited += code => exited.TrySetResult(code);
        Assert.Null(ws.Game.Start(ws.Settings));
        bool Played() { lock (unlocked) return unlocked.Count > 0 && session.AverageFps > 0 && LiveGame.Current != null; }
        for (var waited = 0; waited < 200 && !Played(); waited++) await Task.Delay(100);
        var live = LiveGame.Current!;
        Assert.Equal((52, "Cathedral Ward"), (live.Level, live.Area));
        // Trophy 1 was held already.
        Assert.Equal(new[] { 2 }, unlocked);

        // StopAsync takes the game's children from a Windows process snapshot; off Windows it sends each of them
        // SIGTERM through Terminate, as here to the game the stand-in starter runs.
        Assert.True((bool)typeof(GameRunner).GetMethod("Terminate", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [probe])!);
        Assert.Equal(0, await exited.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(ws.Game.Running);
        Assert.Null(LiveGame.Current);
        session.Finish();
        Assert.Contains("FPS average", session.Summary);
        Assert.Contains("bb-probe exited with code 0", File.ReadAllText(GameRunner.SessionLog));
        Assert.Contains("game folder " + game, File.ReadAllText(Path.Combine(user, "last_run.log")));
    }

    [Fact]
    public async Task WorldGeneratedByRandomizerIsPutInUseAndItsSpoilerRead()
    {
        EngineFolder.Make();
        var s = EngineFolder.Settings(EngineFolder.Game());
        var mods = GameEnvironment.ModsDir(s);
        Directory.CreateDirectory(Path.Combine(mods, "Lanterns"));
        File.WriteAllText(Path.Combine(mods, "Lanterns", "lantern.txt"), "1");
        var options = WorldCode.Defaults();
        options["boss_swap"] = 1L;
        // The Snatcher, which this seed places otherwise, left out as the enemy picker names it.
        var snatcher = EnemyCatalog.All.First(e => e.Name == "Snatcher");
        options["exclude"] = new[] { (long)snatcher.Model };
        var code = WorldCode.Encode(123456u, options)!;

        var shares = new List<double>();
        var name = await Randomizer.Generate(s, code, ["Lanterns"], (share, _) => shares.Add(share));
        Assert.Equal(1, shares[^1]);
        // The world is listed among the mods, as the Workshop and the Randomizer tab list them.
        Assert.Contains(name, Mods.Discover(mods));
        Randomizer.Use(s, name);
        Assert.Equal(code, Randomizer.Active(s)?.Code);
        Assert.Equal(["Lanterns"], Randomizer.BuiltOn(Path.Combine(mods, name))!);
        var spoiler = WorldSpoiler.Read(Path.Combine(mods, name))!;
        // Boss swaps are on in the code, treasure is not.
        Assert.Equal(5, spoiler.Bosses.Count);
        Assert.Empty(spoiler.Treasure);
        Assert.Contains(spoiler.Enemies, e => e.Map == "Cathedral Ward");
        Assert.DoesNotContain(spoiler.Enemies, e => e.To == snatcher.Code);

        // A mistyped code fails its check in the generator, and its exit code says so.
        var typo = code[..^1] + (code[^1] == '0' ? '1' : '0');
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Randomizer.Generate(s, typo, []));
        Assert.Equal(Randomizer.ExitText(4), refused.Message);
    }

    [Fact]
    public async Task JoinRefusedOverTheHostsWorldBuildsItThroughTheStatusFileAndJoinsAgain()
    {
        EngineFolder.Make();
        WorldRejoin.Reset();
        Workspace.Current.Ini.Set("chalice_glyphdb", "0");
        var s = EngineFolder.Settings(EngineFolder.Game());
        var mods = GameEnvironment.ModsDir(s);
        // The host plays a world made from the same game: its label, and the world gone from here.
        var code = WorldCode.Encode(4242u, WorldCode.Defaults())!;
        var made = await Randomizer.Generate(s, code, []);
        var label = CuratedMods.WorldHostLabel(mods, made)!;
        Directory.Delete(Path.Combine(mods, made), true);

        // The host on loopback refuses the first join over its mods, with one of its startup rules, and takes the next.
        using var host = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        host.Start();
        var guestMods = new List<string>();
        var answered = Task.Run(async () =>
        {
            foreach (var joined in new[] { false, true })
            {
                using var guest = await host.AcceptTcpClientAsync();
                using var stream = guest.GetStream();
                guestMods.Add((string)JsonNode.Parse(await new StreamReader(stream).ReadLineAsync() ?? "")!["mods"]!);
                var answer = new JsonObject { ["name"] = "Gehrman", ["joined"] = joined, ["mods"] = label,
                    ["detail"] = "Refused: set \"Guests use lamps\" like the host (host: off, yours: on)" };
                await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(answer.ToJsonString() + "\n"));
            }
        });
        s.Set("party_mode", "join");
        s.Set("party_code", $"127.0.0.1:{((System.Net.IPEndPoint)host.LocalEndpoint).Port}");

        var game = new GameRunner();
        var probe = 0;
        game.Output += line => { if (Regex.Match(line, @"started bb-probe \(pid (\d+)\)") is { Success: true } m) probe = int.Parse(m.Groups[1].Value); };
        Assert.Null(game.Start(s));
        // GameRunner.StopAsync lists the game's children with a Windows process snapshot: off Windows the game is
        // stopped by SIGTERM, as StopAsync sends it there.
        var terminate = typeof(GameRunner).GetMethod("Terminate", BindingFlags.NonPublic | BindingFlags.Static)!;
        Task Stop() { terminate.Invoke(null, [probe]); return Task.CompletedTask; }
        var ini = new IniFile();
        var steps = new List<string>();
        var retried = false;
        for (var waited = 0; waited < 100 && !retried; waited++)
        {
            await Task.Delay(100);
            retried = await WorldRejoin.RetryRefusedAsync(s, ini, game, Stop, () => Assert.Null(game.Start(s)), steps.Add);
        }
        Assert.True(retried);
        await answered.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(code, Randomizer.Active(s)?.Code);
        Assert.Equal("0", ini.Get("party_guest_lamps", ""));
        Assert.Contains("Joining again…", steps);
        // The second join came from the game started again, with the host's world among its mods.
        Assert.NotEqual(guestMods[0], guestMods[1]);
        Assert.True(game.Running);
        await Stop();
    }

    [Fact]
    public async Task TwoModsMergedByMergerReportTheirConflict()
    {
        EngineFolder.Make();
        var s = EngineFolder.Settings(EngineFolder.Game());
        var mods = GameEnvironment.ModsDir(s);
        foreach (var (mod, file, text) in new[] { ("Lanterns", "param/shop.bin", "a"), ("Lanterns", "a.txt", "a"), ("Bells", "param/shop.bin", "b") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(mods, mod, file))!);
            File.WriteAllText(Path.Combine(mods, mod, file), text);
        }

        var lines = new List<string>();
        Assert.Null(await Merger.Merge(s, "Both", ["Lanterns", "Bells"], lines.Add));
        Assert.Contains("CONFLICT param/shop.bin: Lanterns and Bells, Bells kept", lines);
        Assert.Equal("b", File.ReadAllText(Path.Combine(mods, "Both", "param", "shop.bin")));
        Assert.True(File.Exists(Path.Combine(mods, "Both", "a.txt")));
        Assert.Equal(lines, File.ReadAllLines(Merger.LogFile));
        // A name already taken: the merger's own error line is what the player is told.
        Assert.StartsWith("ERROR ", await Merger.Merge(s, "Both", ["Lanterns", "Bells"]));
    }

    [Fact]
    public async Task SaveOpenedBySaveEditorWorkerIsEditedShownAndRestored()
    {
        EngineFolder.Make();
        var s = EngineFolder.Settings(EngineFolder.Game());
        EngineFolder.Save(GameEnvironment.UserDir(s), "solo", 0, new { name = "Eileen", level = 52, echoes = 12480, insight = 9 });
        using var worker = new SaveEditor.Worker(s);
        async Task<T> Run<T>(string command, int? slot = null, object? edit = null, string? backup = null) =>
            SaveEditor.Parse<T>(await worker.Run(command, "solo", slot, edit, backup));

        var slot = Assert.Single(await Run<SaveEditor.Slot[]>("slots"));
        var shown = await Run<SaveEditor.Snapshot>("show", slot.SlotNumber);
        var hunter = shown.Character;
        // An edit made on an older look at the save is refused, and nothing is written.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => worker.Run("apply", "solo", 0, new { snapshot = "older" }));
        Assert.Equal(Localization.T("The save changed. Open the slot again before applying edits."), stale.Message);
        var written = await Run<SaveEditor.WriteResult>("apply", 0, new
        {
            snapshot = shown.Revision, name = "Maria", stats = hunter.Stats, echoes = 99, insight = hunter.Insight, ng_cycle = hunter.NgCycle,
        });
        Assert.True(Directory.Exists(written.Backup));
        var changed = (await Run<SaveEditor.Snapshot>("show", 0)).Character;
        Assert.Equal(("Maria", 99, 52), (changed.Name, changed.Echoes, changed.Level));

        var backup = Assert.Single(await Run<SaveEditor.Backup[]>("backups"));
        Assert.Equal("before-edit", backup.Reason);
        await Run<SaveEditor.WriteResult>("restore", backup: backup.Name);
        Assert.Equal("Eileen", (await Run<SaveEditor.Snapshot>("show", 0)).Character.Name);
    }

    [Fact]
    public async Task PartyCharacterCopiedToSinglePlayerThroughSeamlessSession()
    {
        EngineFolder.Make();
        var s = EngineFolder.Settings(EngineFolder.Game());
        var user = GameEnvironment.UserDir(s);
        EngineFolder.Save(user, "party", 1, new { name = "Djura", level = 80, party = new { host = "203.0.113.7" } });
        EngineFolder.Save(user, "solo", 1, new { name = "Eileen", level = 52 });

        var listed = Assert.Single(JsonNode.Parse(await SeamlessSession.OfflineTool(s, "list", []))!.AsArray())!;
        Assert.Equal((1, "Djura", 80, "Eileen"), ((int)listed["slot"]!, (string)listed["name"]!, (int)listed["level"]!, (string?)listed["replaces"]));
        await SeamlessSession.OfflineTool(s, "copy", ["1"]);
        var copied = JsonNode.Parse(File.ReadAllText(EngineFolder.SaveFile(user, "solo", 1)))!;
        // The party-only state stays behind, and the single-player saves were copied aside first.
        Assert.Equal("Djura", (string)copied["name"]!);
        Assert.Null(copied["party"]);
        var kept = Assert.Single(Directory.GetDirectories(Path.Combine(user, "save_backups")));
        Assert.Contains("Eileen", File.ReadAllText(Path.Combine(kept, "userdata0001")));

        // A damaged party save fails the check, and what the player is shown names each slot.
        File.WriteAllText(EngineFolder.SaveFile(user, "party", 2), "{ torn");
        var check = await Assert.ThrowsAsync<InvalidOperationException>(() => SeamlessSession.SaveTool(s, "check", []));
        Assert.Contains("slot 2: Djura ok", check.Message);
        Assert.Contains("slot 3: unreadable", check.Message);
    }

    [Fact]
    public async Task MapToolsRunThroughMapPrep_ItsStepsReportThroughTheWindowsOnlyWpfDispatcher()
    {
        EngineFolder.Make();
        var s = EngineFolder.Settings(EngineFolder.Game("dvdroot_ps4/map/MapStudio/m22_00_00_00.msb.dcx", "dvdroot_ps4/map/MapStudio/m24_00_00_00.msb.dcx"));
        s.Set("map_enabled", true);
        Assert.True(MapPrep.Enabled(s));
        // Start and Make log and set every phase through Workspace.Dispatch, which needs WPF: the two tool
        // runs Make holds are taken here through MapPrep's own Run, with the arguments Make gives them.
        var run = typeof(MapPrep).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static)!;
        var atlas = Path.Combine(MapPrep.Root(s), "atlas");
        var lines = new List<string>();
        var input = MapPrep.PrepareInput(GameEnvironment.GameDir(s), MapPrep.Root(s), out var unlinked);
        var generate = new ProcessStartInfo(MapPrep.Generator) { WorkingDirectory = MapPrep.GeneratorDir, ArgumentList = { "--game-dir", input, "--output-dir", atlas } };
        await (Task)run.Invoke(null, [generate, (Action<string>)lines.Add])!;
        var bake = new ProcessStartInfo(MapPrep.Baker) { WorkingDirectory = Paths.BinariesDir, ArgumentList = { Path.Combine(atlas, "maps"), MapPrep.Baked(s), "1" } };
        await (Task)run.Invoke(null, [bake, (Action<string>)lines.Add])!;

        Assert.False(unlinked);
        Assert.Contains("""{"stage": "areas", "progress": 100}""", lines);
        Assert.Equal(["MAP_AREA_READY m22_00_00_00", "MAP_AREA_READY m24_00_00_00"], lines.Where(l => l.StartsWith("MAP_AREA_READY")));
        Assert.True(File.Exists(Path.Combine(MapPrep.Baked(s), "atlas2-index.json")));
        // A tool that fails stops the build with its code.
        var broken = new ProcessStartInfo(MapPrep.Baker) { ArgumentList = { Path.Combine(atlas, "none"), MapPrep.Baked(s), "1" } };
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => (Task)run.Invoke(null, [broken, (Action<string>)lines.Add])!);
        Assert.Contains("stopped with code 1", failed.Message);
    }

    [Fact]
    public async Task GameFilesConvertedByZstdFilesAreCountedAndGivenToTheGame()
    {
        EngineFolder.Make();
        var game = EngineFolder.Game("dvdroot_ps4/param/a.bin", "sce_sys/param.sfo");
        var s = EngineFolder.Settings(game);

        var lines = new List<string>();
        Assert.Equal((0, "Verified 3 files"), await ZstdFiles.Convert(game, ZstdFiles.Dir(s), lines.Add));
        // The packer redraws its count with \r; each redraw is a line of its own.
        Assert.Contains("Progress 2/3", lines);
        var bytes = Directory.GetFiles(game, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        Assert.Equal((3, true, bytes), ZstdFiles.Summary(ZstdFiles.Dir(s)));
        s.Set("zstd_files", true);
        var env = new Dictionary<string, string>();
        ZstdFiles.AddEnvironment(s, env);
        Assert.Equal(ZstdFiles.Dir(s), env["BB_ZSTD_DIR"]);
        // A game folder that is not there is a failure, not an empty pack.
        Assert.NotEqual(0, (await ZstdFiles.Convert(game + "-gone", game + "-gone-zstd", lines.Add)).code);
    }
}
