using BloodborneLauncher.Core;
using Xunit;

namespace BloodborneLauncher.Tests;

public class CoopTests
{
    [Fact]
    public void HostSettingsReachTheGameOnlyWhenValid()
    {
        var s = new LauncherSettings(Path.Combine(TestEnv.NewDir("coop"), "settings.json"));
        s.Set("party_mode", "host");
        s.Set("party_name", "Eileen");
        s.Set("party_port", "9400");
        s.Set("party_code", " BBP3-CROW ");
        // Stored as plain text, which reads back as it is (protecting it needs Windows).
        s.Set("party_password", "crow");
        Assert.Null(SeamlessSettings.Validate(s));
        var env = new Dictionary<string, string>();
        SeamlessSettings.Apply(s, env);
        Assert.Equal(("host", "BBP3-CROW", "crow", "9400"),
            (env["BB_PARTY"], env["BB_PARTY_CODE"], env["BB_PARTY_PASSWORD"], env["BB_PARTY_PORT"]));

        // A port out of range and a password of spaces are refused before the game starts.
        s.Set("party_port", "70000");
        Assert.NotNull(SeamlessSettings.Validate(s));
        s.Set("party_port", "");
        s.Set("party_password", "  ");
        Assert.NotNull(SeamlessSettings.Validate(s));
    }

    [Fact]
    public void EachHostTypeWritesTheKeysThePageReadsBack()
    {
        var ini = new Dictionary<string, string>();
        // Public and listed: the lobby shows it, and the route is automatic whatever was picked.
        CoopHostMode.Apply(true, true, "Radmin VPN", (k, v) => ini[k] = v);
        Assert.Equal(("1", "1", "1", "auto"), (ini["party_vpn_lobby"], ini["party_discovery"], ini["party_open"], ini["party_vpn"]));
        // Private: never in the lobby; the picked VPN stays, "off" goes back to automatic.
        CoopHostMode.Apply(false, true, "Radmin VPN", (k, v) => ini[k] = v);
        Assert.Equal(("0", "1", "Radmin VPN"), (ini["party_vpn_lobby"], ini["party_discovery"], ini["party_vpn"]));
        CoopHostMode.Apply(false, false, "off", (k, v) => ini[k] = v);
        Assert.Equal(("0", "0", "auto"), (ini["party_discovery"], ini["party_open"], ini["party_vpn"]));
        // What Apply wrote agrees with itself, so Repair has nothing to mend.
        Assert.False(CoopHostMode.Repair(false, (k, d) => ini.GetValueOrDefault(k, d), (k, v) => ini[k] = v));
    }

    [Fact]
    public void ConnectionCheckProposesTheFirewallAndNextPortFixes()
    {
        var facts = new CheckFacts { Hosting = true, FirewallAllowMissing = true, PortBusy = true, NextFreePort = 9308 };
        Assert.Equal([CheckFix.Firewall, CheckFix.NextPort], ConnectionCheck.Detect(facts).Select(p => p.Fix));
        // Without a free port the busy port is reported with no fix; a guest is told neither.
        Assert.Equal(CheckFix.None, ConnectionCheck.Detect(facts with { NextFreePort = 0 }).Single(p => p.Id == "port").Fix);
        Assert.Empty(ConnectionCheck.Detect(facts with { Hosting = false }));
    }

    [Fact]
    public void LobbyRowsAreFilteredAndTheJoinableComeFirst()
    {
        static LobbyGame Game(string name, int players, bool password = false, string build = "nightwatch-coop-1.0-ab") =>
            new() { Name = name, Players = players, Max = 4, Password = password, Build = build, Own = false, Ip = 0, Port = 9307 };
        LobbyGame[] games = [Game("full", 4), Game("locked", 1, password: true), Game("old", 1, build: "nightwatch-coop-0.9-ab"), Game("open", 2)];
        const string prefix = "nightwatch-coop-1.0-";

        var (shown, fetched, hidden) = LobbyListRules.Apply(games, prefix, false, false, false);
        Assert.Equal(["open", "full", "locked", "old"], shown.Select(g => g.Name));
        Assert.Equal((4, 0), (fetched, hidden));

        (shown, fetched, hidden) = LobbyListRules.Apply(games, prefix, true, true, true);
        Assert.Equal(["open"], shown.Select(g => g.Name));
        Assert.Equal((4, 3), (fetched, hidden));
    }
}
