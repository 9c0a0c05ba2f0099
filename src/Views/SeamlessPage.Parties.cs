/*
 * Finds parties on local networks and VPNs for joiners, and keeps the host's route, invite codes
 * and public address current. StartListener starts or stops the party listener and the lobby
 * poller as the page loads, unloads or changes mode. The one-second timer then calls
 * RefreshParties each tick, and RefreshRoute and RefreshPublic every fifth. RefreshRoute reads the
 * adapters off the UI thread into _adapters, which UpdateRoute, the invite codes, the lobby source
 * and the VPN bars all read; UpdateRoute chains into UpdateInvite and UpdateVpn. The connection
 * check, its remedies and the host-type switch also live here, with run counters and flags keeping
 * overlapping async calls from overwriting each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

public sealed partial class SeamlessPage
{
    /// <summary>The networks this page listens on for parties.</summary>
    private string ListenLine()
    {
        // Networks come back as labels, with "LAN" shown as the local network; when the tailscale
        // flag is set, a second line tells the player to paste the host's address instead.
        var (networks, tailscale) = PartyDiscovery.Networks(_adapters);
        var line = networks.Count > 0
            ? Localization.T("Listening on ") + string.Join(", ", networks.Select(n => n == "LAN" ? Localization.T("Local network") : n))
            : Localization.T("No VPN or local network to listen on.");
        if (!tailscale) return line;
        return line + "\n" + Localization.T("Parties on Tailscale are not listed: paste the host's address under Join by code or address.");
    }

    /// <summary>Runs the lobby poller and the party listener while the page is loaded in join mode,
    /// and stops them otherwise.</summary>
    private void StartListener(bool restart = false)
    {
        // Listening needs the page loaded as well as join mode; _lobbyOn follows the mode alone,
        // so RefreshLobby keeps drawing in join mode while the poller is stopped.
        var listen = IsLoaded && S.Str("party_mode") == "join";
        _lobbyOn = S.Str("party_mode") == "join";
        if (!listen)
        {
            // Leaving join mode or unloading disposes the poller.
            _lobby?.Dispose();
            _lobby = null;
        }
        else if (_lobby is null)
        {
            // One poller per listening period, handed LobbySource to learn where to ask.
            _lobby = new VpnLobby.Poller(LobbySource);
        }
        // The lobby is redrawn at once rather than at the next tick.
        RefreshLobby();
        // A restart drops the running listener even while listening, so the code below builds a
        // new one with a fresh book.
        if (_listener is not null && (!listen || restart))
        {
            _listener.Dispose();
            _listener = null;
        }
        // Nothing more to do when off, or when a listener already runs and no restart was asked
        // for.
        if (!listen || _listener is not null) return;
        // A new book discards the parties heard so far; the listener reads _adapters through a
        // lambda, so later adapter reads reach it.
        _book = new PartyDiscovery.Book(null);
        _listener = new PartyDiscovery.Listener(_book, () => _adapters, PartyDiscovery.Port, false);
        // Start of the grace period: for ListenGraceMs after this, an empty list reads "Looking
        // for parties…" instead of the checklist.
        _listenSinceMs = PartyDiscovery.NowMs;
        // Forces the party list to redraw against the new book.
        _partySignature = "\0";
    }

    /// <summary>Redraws the parties found on the local networks when anything they show has
    /// changed.</summary>
    private void RefreshParties()
    {
        // The party list is drawn only in join mode.
        if (S.Str("party_mode") != "join") return;
        var now = PartyDiscovery.NowMs;
        // Parties announced from one of this machine's own addresses are left out.
        var own = new HashSet<string>(_adapters.Select(a => a.IpText));
        var parties = _book!.Snapshot(now)
            .Where(p => !own.Contains(p.Ip) && CoopHostMode.MatchesSearch(p.Info.Name, _searchBox.Text))
            .ToList();
        var build = PartyDiscovery.BuildPrefix(Updater.ReleaseVersion());
        // With listening since 10,000 ms and now 13,000, the 3,000 elapsed is not above 4,000, so
        // an empty list still reads "Looking for parties…".
        var settled = now - _listenSinceMs > ListenGraceMs;
        // While the lobby shows cards, the empty-list advice below is suppressed.
        var lobbyShown = _lobbyList.Children.Count > 0;
        var code = S.Str("party_code");
        var listening = ListenLine();
        // Like the lobby's signature: every value the hint and cards show, so an unchanged list is
        // not rebuilt each second.
        var signature = _searchBox.Text + "|" + _joinNote + "|" + _listener?.Error + "|" + settled + "|" + code + "|"
            + listening + "|" + lobbyShown + "|"
            + string.Join(";", parties.Select(p =>
                $"{PartyDiscovery.Tag(p, _adapters)}/{p.Info.Id}/{p.Ip}/{p.Info.Players}/{p.Info.Max}/{p.Info.Level}/{p.Info.Area}/{p.Info.Name}/{p.Info.Password}/{p.Info.Open}/{p.Info.Build}/{p.Mods}"));
        var manifest = _rowManifest;
        var versions = manifest?.Versions.Select(v => v.Version).ToList();
        // Local mods and the manifest are looked at only when some party carries mods, and only
        // then join the signature.
        LocalMods? local = null;
        if (parties.Any(p => p.Mods.Length > 0))
        {
            // Starts the background fetch when due; this draw uses whatever manifest was already
            // in the field.
            RefreshRowManifest();
            PartyHashes.Refresh(S, Ws.Game.Running);
            var modWorlds = parties.Any(p =>
                CuratedMods.WorldOf(CuratedMods.ModsPart(p.Mods), out _)?.Item5?.Contains("m:") == true);
            local = CuratedMods.Local(S, GameEnvironment.ModsDir(S), manifest, modWorlds);
            signature = signature + "|" + local + "|" + (versions is null ? "-" : string.Join(",", versions));
        }
        if (signature == _partySignature) return;
        _partySignature = signature;
        _partyList!.Children.Clear();
        // The hint is the listening line, any join note, then one status: a listener error,
        // nothing when rows or lobby cards are shown, a search miss, the grace-period text, or the
        // checklist; TrimEnd drops the trailing newline when that status is empty.
        SetHint(_partiesHint!, listening + (_joinNote.Length > 0 ? "\n" + _joinNote : "") + "\n"
            + (_listener?.Error.Length > 0
                ? Localization.T("Could not listen for parties: ") + _listener?.Error + Localization.T(". Paste the host's code below instead.")
                : parties.Count > 0 || lobbyShown ? ""
                : _searchBox.Text.Trim().Length > 0 ? Localization.T("No matching parties.")
                : !settled ? Localization.T("Looking for parties…")
                : Localization.T("No party found yet. Check that:")
                    + "\n• " + Localization.T("the host has Show my party in the lobby browser on and has started the game")
                    + "\n• " + Localization.T("you are both on the same VPN or local network")
                    + "\n• " + Localization.T("Windows Firewall allows Nightwatch Co-op on Public networks too (VPN adapters often count as Public)")).TrimEnd('\n'));
        foreach (var party in parties)
        {
            var info = party.Info;
            var state = PartyDiscovery.StateOf(info, build);
            // A party matching the code box is marked Selected and gets the primary button.
            var selected = PartyDiscovery.Selected(party, code);
            // A level of zero or less shows as "?"; a party with neither a password nor open
            // joining says a code is required.
            var line = Localization.T(PartyDiscovery.Tag(party, _adapters)) + " · "
                + (selected ? Localization.T("Selected") + " · " : "")
                + Localization.T("Level ") + (info.Level <= 0 ? "?" : info.Level.ToString())
                + " · " + info.Players + " / " + info.Max
                + (!info.Password && !info.Open ? " · " + Localization.T("Code required") : "")
                + " · " + VpnLobby.VersionOf(info.Build)
                + (info.Area.Length > 0 ? " · " + info.Area : "");
            if (state == PartyDiscovery.RowState.OtherBuild)
                line += "\n" + Localization.T("This host runs another version of the co-op: update the launcher or ask the host to.");
            // Advice exists only when local mods were read and this party carries mods.
            JoinChoice? advice = local is not null && party.Mods.Length > 0
                ? CuratedMods.JoinAdvice(party.Mods, local, versions)
                : null;
            if (party.Mods.Length > 0)
            {
                line += " · " + (CuratedMods.WorldOf(CuratedMods.ModsPart(party.Mods), out _) is not null
                    ? Localization.T("Randomized world")
                        + (CuratedMods.NocturneOf(party.Mods) is { } worldNocturne ? " (Nocturne " + worldNocturne + ")" : "")
                    : CuratedMods.NocturneOf(party.Mods) is { } nocturne ? "Nocturne " + nocturne
                    : Localization.T("Modded"));
            }
            // A world build is offered only on a joinable row that takes a password or is open and
            // whose advice says BuildWorld.
            var buildWorld = state == PartyDiscovery.RowState.Join && (info.Password || info.Open)
                && advice?.Kind == JoinKind.BuildWorld;
            TextBlock? rowHint = null;
            // Join and Full have their own labels; every other state reads "Different version".
            var label = state switch
            {
                PartyDiscovery.RowState.Join => buildWorld ? Localization.T("Build world and join") : Localization.T("Join"),
                PartyDiscovery.RowState.Full => Localization.T("Full"),
                _ => Localization.T("Different version"),
            };
            var join = SmallButton(label, selected ? (SymbolRegular)0xF295 : (SymbolRegular)0xF4E5, (_, _) =>
                {
                    // advice has a value here because buildWorld required its Kind.
                    if (buildWorld) UseWorldAndJoin(party, advice.Value, rowHint);
                    else JoinParty(party);
                },
                selected ? ControlAppearance.Primary : ControlAppearance.Secondary);
            // Only rows in the Join state can be pressed; a code-only party in that state stays
            // pressable and JoinParty explains that a code is needed.
            join.IsEnabled = state == PartyDiscovery.RowState.Join;
            // Three texts: LockInfo's password or open text, or an ask-the-host text for a
            // code-only party.
            var lockInfo = info.Password || info.Open
                ? LockInfo(info.Password)
                : Localization.T("This host has no password and shares a party code: ask the host for it.");
            // The globe shows only for an open party without a password; a code-only party gets
            // the padlock.
            var card = Card((SymbolRegular)0xF5A9, info.Name, null,
                WithAccessMark(!info.Password && info.Open, lockInfo, join), out var hintLine);
            // Any row that can't be joined is dimmed.
            if (state != PartyDiscovery.RowState.Join) card.Opacity = 0.6;
            rowHint = hintLine;
            SetHint(hintLine, line);
            // Rows of another build get no mods notes; their version line already says why they
            // can't join.
            if (advice is { } choice && state != PartyDiscovery.RowState.OtherBuild && hintLine.Parent is Panel parent)
            {
                foreach (var note in ModsNotes(choice, hintLine.FontSize).Reverse())
                    parent.Children.Insert(parent.Children.IndexOf(hintLine) + 1, note);
            }
            _partyList.Children.Add(card);
        }
    }

    /// <summary>Reads the network adapters off the UI thread, then updates the route; one read at
    /// a time.</summary>
    private async void RefreshRoute()
    {
        // One adapter read at a time; a tick that arrives while one runs is skipped.
        if (_adaptersBusy) return;
        _adaptersBusy = true;
        try
        {
            // ConfigureAwait(false) leaves the rest on a pool thread, which is why UpdateRoute
            // goes through the dispatcher instead of being called directly.
            _adapters = await Task.Run(NetworkRoute.Enumerate).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(UpdateRoute);
        }
        catch (Exception e) when (e is InvalidOperationException or TaskCanceledException)
        {
        }
        finally
        {
            // After a swallowed error the previous adapter list stays; the flag is cleared either
            // way so the next fifth tick tries again.
            _adaptersBusy = false;
        }
    }

    /// <summary>Chooses the route for the party and fills the VPN picker, shown when more than one
    /// VPN is up.</summary>
    private void UpdateRoute()
    {
        // Text that does not parse as a number uses port 9307.
        var port = int.TryParse(S.Str("party_port"), out var number) ? number : 9307;
        // The stored preference, "auto" by default, picks among the adapters.
        _route = NetworkRoute.Choose(_adapters, Ini.Get("party_vpn", "auto"), port);
        var pref = Ini.Get("party_vpn", "auto");
        var labels = NetworkRoute.VpnLabels(_adapters);
        // The picker row appears only when more than one VPN label exists.
        _vpnPickRow.Visibility = labels.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // While set, the picker's SelectionChanged handler ignores the refill and selection below,
        // so they are not stored as a new preference.
        _syncingVpn = true;
        // Items are replaced only when the labels changed, so a refresh with the same VPNs leaves
        // the list as it is.
        if (!_vpnPick.Items.Cast<string>().SequenceEqual(labels))
        {
            _vpnPick.Items.Clear();
            foreach (var label in labels) _vpnPick.Items.Add(label);
        }
        // A match either way round, ignoring case: preference "alpha" selects a label "Alpha 2",
        // and a label "b" is selected for preference "vpn b"; with no match nothing is selected.
        _vpnPick.SelectedItem = labels.FirstOrDefault(l =>
            l.Contains(pref, StringComparison.OrdinalIgnoreCase) || pref.Contains(l, StringComparison.OrdinalIgnoreCase));
        _syncingVpn = false;
        // The invite codes and the VPN bars depend on the adapters just read.
        UpdateInvite();
        UpdateVpn();
    }

    /// <summary>The private host's internet and LAN invite codes: the running game's own when it
    /// wrote them, otherwise built from the public and local addresses.</summary>
    private void UpdateInvite()
    {
        // The private code card shows only to a host that is not public.
        _privateCodes.Visibility = S.Str("party_mode") == "host" && !IsPublic ? Visibility.Visible : Visibility.Collapsed;
        // The public host's online code is handled separately, before the early return below.
        UpdateOnlineCode();
        if (S.Str("party_mode") != "host" || IsPublic)
        {
            // Outside private hosting both codes are emptied.
            _internetCode = _lanCode = "";
            return;
        }
        var password = S.PartyPassword.Length > 0;
        // A port outside 1..65535 or not a number falls back to 9307: "70000" gives 9307.
        var port = int.TryParse(S.Str("party_port"), out var number) && number is >= 1 and <= 65535 ? number : 9307;
        // While the game runs, the codes it wrote in the user folder are read and take precedence
        // over building them here.
        var (internet, lan) = Ws.Game.Running ? PartyCodes.ReadFile(GameEnvironment.UserDir(S)) : ("", "");
        // HostSecret gets the user folder, whether a password is set, and a flag that is true only
        // with the game stopped and no preview.
        var secret = PartyCodes.HostSecret(GameEnvironment.UserDir(S), password, !Ws.Game.Running && _previewPublic is null);
        _internetCode = internet;
        _lanCode = lan;
        // Without a code from the game, the internet code is built from the looked-up public
        // address, once it is known and parses.
        if (_internetCode.Length == 0 && _publicIp is not null && IPAddress.TryParse(_publicIp, out var publicAddress))
            _internetCode = PartyCodes.Encode(false, password, publicAddress.GetAddressBytes(), port, secret);
        var vpn = Ini.Get("party_vpn", "auto");
        // A preference of "off" is read as "auto" here, so a LAN code is still offered.
        var route = NetworkRoute.Choose(_adapters, vpn == "off" ? "auto" : vpn, port);
        // The route's address may carry ":port", so only the part before the first colon is
        // parsed; an address that doesn't parse leaves the LAN code empty.
        if (_lanCode.Length == 0 && IPAddress.TryParse(route.Address.Split(':')[0], out var lanAddress))
            _lanCode = PartyCodes.Encode(true, password, lanAddress.GetAddressBytes(), port, secret);
        // Each copy button works only while its code exists.
        _internetButton.IsEnabled = _internetCode.Length > 0;
        _lanButton.IsEnabled = _lanCode.Length > 0;
        SetHint(_inviteHint,
            (_internetCode.Length > 0 ? _internetCode : Localization.T("Internet code unavailable until your public address is known.")) + "\n"
            + (_lanCode.Length > 0 ? _lanCode : Localization.T("LAN code unavailable: no VPN or local network found.")));
    }

    /// <summary>The public host's code for the tunnel address, offered when the party is not shown
    /// in the lobby browser.</summary>
    private void UpdateOnlineCode()
    {
        // Shown only to a public host whose party is not listed in the lobby, where players need a
        // code to find it.
        var shown = S.Str("party_mode") == "host" && IsPublic && Ini.Get("party_discovery", "1") != "1";
        _onlineCodeButton.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // Reset on every call, so a tunnel that went down leaves no old code to copy.
        _onlineCode = "";
        if (shown && VpnLobby.TunnelIp(_adapters) is { } tunnel && IPAddress.TryParse(tunnel, out var address))
        {
            var password = S.PartyPassword.Length > 0;
            var port = int.TryParse(S.Str("party_port"), out var number) && number is >= 1 and <= 65535 ? number : 9307;
            var secret = PartyCodes.HostSecret(GameEnvironment.UserDir(S), password, !Ws.Game.Running && _previewPublic is null);
            // Encoded with the LAN flag and the tunnel's address, with the same port and secret
            // rules as UpdateInvite.
            _onlineCode = PartyCodes.Encode(true, password, address.GetAddressBytes(), port, secret);
        }
        _onlineCodeButton.IsEnabled = _onlineCode.Length > 0;
        // The disabled button's tooltip says why it is disabled.
        _onlineCodeButton.ToolTip = _onlineCode.Length > 0 ? null : Localization.T("Connect to the Nightwatch VPN first.");
    }

    /// <summary>Looks up the private host's public address: again after five minutes, or after
    /// thirty seconds while it is unknown, or at once when the override or STUN server changes.</summary>
    private async void RefreshPublic()
    {
        // Only a private host looks up its public address, and only one lookup runs at a time.
        if (_publicLooking || S.Str("party_mode") != "host" || IsPublic) return;
        var over = S.Str("party_public_addr").Trim();
        var stun = S.Str("party_stun").Trim();
        var age = DateTime.UtcNow - _publicAt;
        // The key joins the override and the STUN server, so changing either forces a lookup: a
        // known address from 3 minutes ago with the same key is kept, while an unknown one last
        // tried 40 seconds ago is asked again.
        if (over + "|" + stun == _publicKey
            && age < (_publicIp is not null ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30)))
            return;
        // Set before the await so the next tick's call returns at once; UpdateInvite shows the
        // codes as they stand meanwhile.
        _publicLooking = true;
        UpdateInvite();
        string? found = null;
        try
        {
            // Any failure but running out of memory leaves found null, which the hint shows as
            // unavailable and which is retried after 30 seconds.
            found = await PartyCodes.PublicAddressAsync(over, stun, default).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
        }
        // The fields are written on the UI thread; _publicAt is set even after a failure, which is
        // what starts the 30-second wait.
        await Dispatcher.InvokeAsync(() =>
        {
            _publicIp = found;
            _publicKey = over + "|" + stun;
            _publicAt = DateTime.UtcNow;
            _publicLooking = false;
            UpdateInvite();
        });
    }

    /// <summary>An advanced section, folded under its title, shown for the modes
    /// <paramref name="when"/> accepts.</summary>
    private StackPanel Fold(string title, Func<string, bool> when, string? tip = null)
    {
        // The section sits in a panel that ShowMode shows or hides by when; callers add their rows
        // to the section's inner panel.
        var section = new AdvancedSection(title, tip);
        Rows(when).Children.Add(section);
        return section.Rows;
    }

    /// <summary>Forgets every party and lobby row and looks again from scratch.</summary>
    private void RefreshLists()
    {
        // The book is emptied and both signatures reset, so even an identical result redraws.
        _book!.Clear();
        _partySignature = _lobbySignature = "\0";
        // The poller is rebuilt by StartListener below, which with restart also replaces the
        // listener and its book.
        _lobby?.Dispose();
        _lobby = null;
        // The adapter read is async, so the redraws below still use the previous adapters.
        RefreshRoute();
        StartListener(restart: true);
        RefreshParties();
        RefreshLobby();
    }

    private async Task StartJoin()
    {
        // A running game can't be redirected, so the player only gets a restart message.
        if (Ws.Game.Running)
        {
            Prompt.Tell(Localization.T("Party"), Localization.T("Restart the game to join the party."));
            return;
        }
        // Blank or whitespace-only text stops here with a message instead of starting the game.
        if (string.IsNullOrWhiteSpace(_codeBox!.Text))
        {
            Prompt.Tell(Localization.T("Party"), Localization.T("Enter the host's code or address first."));
            return;
        }
        await MainWindow.Instance.PlayOrStopAsync();
    }

    /// <summary>The banner that lists the connection problems found, with a Fix button for those
    /// that have a fix.</summary>
    private Border CheckBanner()
    {
        // The lines and the button are kept in fields so RunCheck can refill and show them.
        _checkLines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _checkFix = SmallButton(Localization.T("Fix"), (SymbolRegular)0xF8C1, (_, _) => FixProblems());
        _checkFix.Margin = new Thickness(12, 0, 0, 0);
        _checkFix.VerticalAlignment = VerticalAlignment.Center;
        // Docked right and added first, so the lines fill the rest of the DockPanel.
        DockPanel.SetDock(_checkFix, Dock.Right);
        var banner = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(14, 8, 14, 4),
            Visibility = Visibility.Collapsed,
            Child = new DockPanel { Children = { _checkFix, _checkLines } },
        };
        // Takes the theme's danger brush; the banner starts collapsed until RunCheck finds a
        // problem.
        banner.SetResourceReference(Border.BorderBrushProperty, "DangerTextBrush");
        return banner;
    }

    /// <summary>Runs the connection check for the host or the guest and lists what it found; a
    /// later run wins over an earlier one.</summary>
    private async void RunCheck()
    {
        var mode = S.Str("party_mode");
        // Nothing is checked with the party off or in a preview.
        if (mode.Length == 0 || _previewPublic is not null) return;
        // Each run takes a number; a run that finishes after a newer one started sees a different
        // _checkRun below and drops its result, so run 3 ending after run 4 began is discarded.
        var run = ++_checkRun;
        var port = int.TryParse(S.Str("party_port"), out var number) && number is >= 1 and <= 65535 ? number : 9307;
        // Adapters are read fresh so the check sees the networks as they are now.
        _adapters = await Task.Run(NetworkRoute.Enumerate);
        var start = new CheckFacts
        {
            Hosting = mode == "host",
            PublicParty = IsPublic,
            LocalAddress = NetworkRoute.SelectLan(_adapters)?.IpText ?? "",
            VpnsUp = NetworkRoute.VpnLabels(_adapters),
            AutomaticRoute = NetworkRoute.HostOverOf(Ini.Get("party_vpn", "auto")) is HostOver.Automatic,
            VpnNote = _vpn.Busy || _vpnSetup ? "" : _vpnNote,
            ClockSkew = NightwatchVpn.ClockSkew,
        };
        var stun = S.Str("party_stun");
        var running = Ws.Game.Running;
        // Gathering runs on the thread pool, with every value read on the UI thread passed in.
        var facts = await Task.Run(() => ConnectionCheck.Gather(start, port, stun, running));
        if (run != _checkRun) return;
        _checkFacts = facts;
        // The problems are kept so FixProblems can apply their remedies.
        _problems = ConnectionCheck.Detect(facts);
        _checkLines!.Children.Clear();
        foreach (var problem in _problems)
        {
            var line = Text(problem.Text, "Faint");
            line.TextWrapping = TextWrapping.Wrap;
            line.Margin = new Thickness(0, 2, 0, 2);
            _checkLines.Children.Add(line);
        }
        // The button shows only when some problem has a CheckFix other than None.
        _checkFix!.Visibility = _problems.Any(c => c.Fix != CheckFix.None)
            ? Visibility.Visible : Visibility.Collapsed;
        _checkBanner!.Visibility = _problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Applies every fix the problems found have, then checks again after eight
    /// seconds.</summary>
    private async void FixProblems()
    {
        // Each kind of remedy runs once, even when several problems share it.
        foreach (var fix in _problems.Select(c => c.Fix).Distinct().ToList())
        {
            if (fix == CheckFix.Firewall)
            {
                FixFirewall();
            }
            else if (fix == CheckFix.NextPort && _checkFacts is { NextFreePort: > 0 } facts
                && Prompt.Confirm(Localization.T("Party port"),
                    Localization.T("Move the party to port ") + facts.NextFreePort
                    + Localization.T("? Friends then need your new code."), Localization.T("Move")))
            {
                // A new port means new codes, so the invite codes are rebuilt at once.
                S.Set("party_port", facts.NextFreePort.ToString());
                Ws.SaveSoon();
                UpdateInvite();
            }
        }
        await Task.Delay(TimeSpan.FromSeconds(8));
        // RunCheck numbers its runs, so this later check replaces any result still pending from an
        // earlier one.
        RunCheck();
    }

    /// <summary>Writes the host's type and whether the party shows in the lobby browser.</summary>
    private void ApplyHostMode(bool isPublic, bool show)
    {
        // The current VPN preference goes along, and each key CoopHostMode writes lands in the
        // game's settings file through Ini.Set.
        CoopHostMode.Apply(isPublic, show, Ini.Get("party_vpn", "auto"),
            (k, v) => Ini.Set(k, v));
    }

    private async void ChangeHostMode(string value)
    {
        // While a change is in progress, a new press puts the segment back on the current type
        // without raising Changed and does nothing more.
        if (_changingHost) { _hostMode.Select(IsPublic ? 0 : 1, notify: false); return; }
        var isPublic = value == "1";
        // Pressing the type already in use does nothing.
        if (isPublic == IsPublic) return;
        // Whether the tunnel is up decides whether leaving public hosting must disconnect it.
        var up = VpnLobby.TunnelIp(_adapters) is not null;
        // Leaving public hosting with the tunnel up needs a confirmation; declining puts the
        // segment back on Nightwatch Online, index 0.
        if (!isPublic && up && !Prompt.Confirm(Localization.T("UPnP/VPN/LAN"),
                Localization.T("UPnP/VPN/LAN turns off the Nightwatch VPN. You can still play with friends over the internet, LAN or other VPNs."),
                Localization.T("Disconnect")))
        {
            _hostMode.Select(0, notify: false);
            return;
        }
        // Set before the first await, so further presses and the VPN buttons, which UpdateVpn
        // disables while it is set, are held off.
        _changingHost = true;
        _hostMode.IsEnabled = false;
        try
        {
            if (!isPublic && up)
            {
                // The tunnel has to go down first; if it is still up afterwards, the type stays
                // public.
                await ToggleVpn();
                if (VpnLobby.TunnelIp(_adapters) is not null)
                {
                    _hostMode.Select(0, notify: false);
                    return;
                }
            }
            // Stored first, then written to the game's settings with the current listing switch,
            // then the panes are redrawn for the new type.
            S.Set("party_host_public", isPublic ? "1" : "0");
            ApplyHostMode(isPublic, Ini.Get("party_discovery", "1") == "1");
            Ws.SaveSoon();
            ShowMode();
            // Switching to public with the tunnel down connects right away, but only when a VPN
            // backend is installed.
            if (isPublic && !up && NightwatchVpn.Backend() is not null)
                await ToggleVpn();
        }
        finally
        {
            // Cleared on every path, including the early return after a disconnect that did not
            // take; the VPN bars and the check then catch up.
            _changingHost = false;
            _hostMode.IsEnabled = true;
            UpdateVpn();
            RunCheck();
        }
    }

    /// <summary>A panel has one parent at a time, or <c>Add</c> throws.</summary>
    private static void MoveTo(Panel panel, Panel to)
    {
        // Nothing to do when the panel already sits in the target.
        if (panel.Parent == to) return;
        (panel.Parent as Panel)?.Children.Remove(panel);
        to.Children.Add(panel);
    }
}
