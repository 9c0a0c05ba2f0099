/*
 * Builds launcher settings in throwaway folders, puts saves, backups and a generated world there,
 * and checks what the Core reads back. WorldInUse writes a randomizer manifest into the mods
 * folder, makes that world active and returns the settings, the world and the current player's
 * profile folder. Play writes one save file into a user folder. The tests cover world save folders
 * (migration, rename, delete), restoring a backup, choosing the network route, storing and
 * renewing a VPN install, and a guest taking the host's rules.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

/// <summary>Randomized worlds' saves, save backups, the party's route and VPN install, and a guest taking the host's rules.</summary>
public class SavesAndCoopTests
{
    /// <summary>Settings whose saves and mods live in a folder of their own, with a generated world in use.</summary>
    private static (LauncherSettings, Randomizer.World, string Profile) WorldInUse()
    {
        // Each call gets a new folder, so the saves and mods of one test never reach another.
        var root = TestEnv.NewDir("world");
        var s = new LauncherSettings(Path.Combine(root, "settings.json"));
        s.Set("user_dir", Path.Combine(root, "user"));
        s.Set("mods_dir", Path.Combine(root, "mods"));
        // The manifest's input_hash starts with the same eight characters passed here and is
        // padded with 56 ones to 64 characters.
        var folder = Randomizer.FolderName("7KQ2M9XA", "0badf00d");
        Directory.CreateDirectory(Path.Combine(root, "mods", folder));
        // With $$ the JSON braces stay literal and only the doubled braces interpolate the
        // padding.
        File.WriteAllText(Path.Combine(root, "mods", folder, "randomizer_manifest.json"),
            $$"""{"code":"7KQ2M9XA","generator":2,"input_hash":"0badf00d{{new string('1', 56)}}","mods":[]}""");
        // Use makes the folder the active world. Active then reads it back, and the ! asserts that
        // it found one.
        Randomizer.Use(s, folder);
        return (s, Randomizer.Active(s)!, PlayerProfiles.Folder(s, PlayerProfiles.Current(s)));
    }

    /// <summary>
    /// One userdata0000 under savedata is what these tests count as a folder having saves.
    /// </summary>
    private static void Play(string userDir, string text)
    {
        Directory.CreateDirectory(Path.Combine(userDir, "savedata"));
        File.WriteAllText(Path.Combine(userDir, "savedata", "userdata0000"), text);
    }

    [Fact]
    public void AWorldGetsItsOwnSavesFolder_AndItsLegacySavesAreCopiedThereWithTheOldFolderKept()
    {
        var (s, world, profile) = WorldInUse();
        // The world's own folder sits inside the profile folder but is not the profile folder
        // itself.
        var own = GameEnvironment.UserDir(s);
        Assert.StartsWith(profile, own);
        Assert.NotEqual(profile, own);

        // Saves from before: the game keeps reading the legacy folder until they are copied.
        var legacy = WorldSaves.LegacyFolder(profile, world);
        Play(legacy, "hunter");
        // While only the legacy folder holds saves, UserDir points the game there rather than at
        // the empty own folder.
        Assert.Equal(legacy, GameEnvironment.UserDir(s));
        Assert.Equal([legacy], WorldSaves.LegacyFolders(profile));

        // One profile with one legacy folder gives exactly one Moved record, and its last field is
        // null.
        var moved = Assert.Single(WorldSaves.MigrateAll([profile]));
        Assert.Equal(new WorldSaves.Moved(legacy, own, null), moved);
        Assert.Equal(own, GameEnvironment.UserDir(s));
        Assert.Equal("hunter", File.ReadAllText(Path.Combine(own, "savedata", "userdata0000")));
        // The saves are copied, not moved: the legacy file is still in place after migration.
        Assert.True(File.Exists(Path.Combine(legacy, "savedata", "userdata0000")));
        Assert.Empty(WorldSaves.LegacyFolders(profile));
        // A world that was never named is found under the default "World 1".
        Assert.Equal("World 1", WorldSaves.Find(profile, world.Code, world.Hash)?.Name);
    }

    [Fact]
    public void AWorldIsRenamedWithoutMovingSavesInUse_AndDeletedWithAllItsSaves()
    {
        var (s, world, profile) = WorldInUse();
        var modsDir = GameEnvironment.ModsDir(s);
        var legacy = WorldSaves.LegacyFolder(profile, world);
        Play(legacy, "hunter");
        // A name of only spaces is refused: null comes back and problem is set.
        Assert.Null(WorldSaves.ValidName("   ", out var problem));
        Assert.NotNull(problem);

        // While the game runs the name goes on the folder it plays from.
        WorldSaves.SetName(profile, world, WorldSaves.ValidName(" Moonside ", out _)!, modsDir, folderApplicable: false);
        // ValidName trimmed " Moonside " to "Moonside", and with folderApplicable false the entry
        // still points at the legacy folder.
        Assert.Equal(new WorldSaves.Entry("Moonside", legacy, false), WorldSaves.Find(profile, world.Code, world.Hash));
        Assert.Equal(legacy, GameEnvironment.UserDir(s));

        // Once it is closed, a rename copies the saves into the world's own folder.
        WorldSaves.SetName(profile, world, "Moon", modsDir, folderApplicable: true);
        // With folderApplicable true the rename moved UserDir off the legacy folder.
        var own = GameEnvironment.UserDir(s);
        Assert.NotEqual(legacy, own);
        // Listing with joined worlds still shows only this world, now at its own folder.
        Assert.Equal([new WorldSaves.Entry("Moon", own, false)], WorldSaves.List(profile, withJoined: true));

        // Delete removes both the own folder and the legacy one.
        WorldSaves.Delete(profile, world);
        Assert.False(Directory.Exists(own) || Directory.Exists(legacy));
        Assert.Null(WorldSaves.Find(profile, world.Code, world.Hash));
    }

    [Fact]
    public void TheOldestOfTenBackupsIsRestored_AndTheSavesItReplacedAreKept()
    {
        var root = TestEnv.NewDir("backups");
        var s = new LauncherSettings(Path.Combine(root, "settings.json"));
        s.Set("user_dir", Path.Combine(root, "user"));
        // Writes Keep backups, one per day from 01, each holding "day N", as folders named by
        // their time stamps.
        for (int day = 1; day <= SaveBackups.Keep; day++)
            Play(Path.Combine(SaveBackups.Folder(s), $"2026-01-{day:00}_12-00-00"), "day " + day);
        Play(GameEnvironment.UserDir(s), "now");

        // The test expects List to put the newest backup first, so [^1] is day 1.
        var oldest = SaveBackups.List(s)[^1];
        SaveBackups.Restore(s, oldest);
        Assert.Equal("day 1", File.ReadAllText(Path.Combine(SaveBackups.SaveData(s), "userdata0000")));
        // After Restore the newest entry is the backup taken just before it, which still holds
        // "now".
        var undo = SaveBackups.List(s)[0];
        Assert.True(undo.MadeBeforeRestore);
        Assert.Equal("now", File.ReadAllText(Path.Combine(undo.Dir, "savedata", "userdata0000")));
    }

    [Fact]
    public void TheRouteIsTheVpnAskedFor_OrTheLanWhenThatVpnIsDown()
    {
        // The LAN adapter has a gateway and is physical. Radmin has only an address and a mask,
        // and ZeroTier carries a vendor string.
        var lan = new NetAdapter("Ethernet", NetworkRoute.Parse("192.168.1.20"), NetworkRoute.Parse("255.255.255.0"), Gateway: true, Physical: true);
        var radmin = new NetAdapter("Radmin VPN", NetworkRoute.Parse("26.10.0.5"), NetworkRoute.Parse("255.0.0.0"));
        var zeroTier = new NetAdapter("ZeroTier One", NetworkRoute.Parse("172.24.0.9"), NetworkRoute.Parse("255.255.0.0"), Vendor: "ZeroTier Virtual Port");
        NetAdapter[] all = [new("lo", NetworkRoute.Parse("127.0.0.1"), NetworkRoute.Parse("255.0.0.0"), Loopback: true), lan, radmin, zeroTier];

        // Neither the loopback adapter nor the LAN is counted as a VPN.
        Assert.Equal(["Radmin VPN", "ZeroTier One"], NetworkRoute.VpnLabels(all));
        // The lower-case "zerotier" still picks the ZeroTier adapter, giving its address joined
        // with the port.
        Assert.Equal(new Route("ZeroTier One", true, "172.24.0.9:9307", true), NetworkRoute.Choose(all, "zerotier", 9307));
        // With "auto" the first VPN in the list, Radmin, is chosen.
        Assert.Equal("26.10.0.5:9307", NetworkRoute.Choose(all, "auto", 9307).Address);
        // When the VPN asked for is absent, the route falls back to the LAN, and the last field
        // turns false.
        Assert.Equal(new Route("LAN", true, "192.168.1.20:9400", false), NetworkRoute.Choose([lan, radmin], "ZeroTier", 9400));
        Assert.Equal(Route.None, NetworkRoute.Choose(all, "off", 9307));
        // This reads the real machine's adapters and expects a loopback at 127.0.0.1.
        Assert.Contains(NetworkRoute.Enumerate(), a => a.Loopback && a.IpText == "127.0.0.1");
    }

    [Fact]
    public async Task AVpnInstallIsSavedAndLoaded_AndAnExpiredOneIsNotUsed_AfterTheWindowsOnlyKeyStore()
    {
        var dir = TestEnv.NewDir("vpn");
        // Nothing listens on this loopback port, so every renewal is unreachable.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a free port. The port is read before Stop, so it is known
        // but closed.
        var closed = new VpnEndpoint("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, new string('0', 64));
        listener.Stop();
        // The keys are kept under DPAPI, which only Windows has.
        string Kept(string plain) => OperatingSystem.IsWindows() ? Secret.Protect(plain) : "dpapi:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));
        // RenewAfter is already past and Expires is still ahead, so the install is due for renewal
        // but valid.
        var install = new VpnInstall
        {
            InstallId = new string('a', 32), Cert = "cert", CaBundle = "ca", Profile = "client",
            RenewAfter = NightwatchVpn.Now - 60, Expires = NightwatchVpn.Now + 3600,
            KeyProtected = Kept(VpnKey.New().Key!), TlsProtected = Kept("tls"),
        };
        NightwatchVpn.Save(dir, install);
        // Equivalent compares the loaded install with the saved one property by property.
        Assert.Equivalent(install, NightwatchVpn.Load(dir));
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the test expects ReadyAsync to fail loading the key store and ends here.
            await Assert.ThrowsAsync<DllNotFoundException>(() => NightwatchVpn.ReadyAsync(closed, dir));
            return;
        }

        // Due for renewal but still valid: it stays in use when the service can't be reached.
        Assert.Equal(install.InstallId, (await NightwatchVpn.ReadyAsync(closed, dir)).InstallId);
        // Expires now lies just behind Now, so the unreachable renewal can no longer fall back on
        // the saved install.
        install.Expires = NightwatchVpn.Now - 1;
        NightwatchVpn.Save(dir, install);
        var refused = await Assert.ThrowsAsync<VpnException>(() => NightwatchVpn.ReadyAsync(closed, dir));
        Assert.Equal(VpnFailure.Unreachable, refused.Failure);
    }

    [Fact]
    public void AGuestReadsTheHostsRefusal_AndTakesItsStartupRules()
    {
        var s = new LauncherSettings(Path.Combine(TestEnv.NewDir("settings"), "settings.json"));
        // party_mode join makes this launcher a guest.
        s.Set("party_mode", "join");
        var ini = new IniFile();
        // The guest has lamps on ("1"), where the host's refusal says off.
        ini.Set("party_guest_lamps", "1");
        var status = JsonSerializer.Deserialize<SeamlessSession.Status>("""
            {"role":"guest","state":"refused","event":"join refused",
             "detail":"Refused: set \"Guests use lamps\" like the host (host: off, yours: on).",
             "alert":"set \"Party starts\" like the host (host: Right away, yours: After the prologue)",
             "members":[{"name":"Gehrman","local":false},{"name":"me","local":true}]}
            """)!;

        // The host is the member whose local flag is false.
        Assert.Equal("Gehrman", WorldRejoin.HostName(status));
        // Both rules named in the detail and the alert are taken, in that order: lamps off becomes
        // "0", and "Right away" becomes "immediate".
        Assert.Equal(["party_guest_lamps", "party_start"], SeamlessSettings.TakeHostStartupRules(s, ini, status));
        Assert.Equal("0", ini.Get("party_guest_lamps"));
        Assert.Equal("immediate", s.Str("party_start"));
        // Taken once: the same refusal again changes nothing.
        Assert.Empty(SeamlessSettings.TakeHostStartupRules(s, ini, status));
    }
}
