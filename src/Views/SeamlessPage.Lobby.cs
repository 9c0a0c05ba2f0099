/*
 * Draws the Nightwatch VPN lobby as a list of cards and turns a press on a card into a join.
 * RefreshLobby filters the poller's games by the search box and the three lobby checkboxes. It
 * then asks CuratedMods for join advice against the player's installed mods and decides per row
 * whether the button joins at once, switches to the host's Nocturne first, or builds the host's
 * randomized world first. Every lobby join ends in JoinLobbyGame, which sets static pending fields
 * on SeamlessSettings just before PlayOrStopAsync and clears them in a finally block. A redraw
 * happens only when a signature string of everything shown differs from the last one, and writing
 * "\0" to _lobbySignature forces the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using Hyperlink = System.Windows.Documents.Hyperlink;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

public sealed partial class SeamlessPage
{
    /// <summary>
    /// Frozen once and shared by every note line and Workshop link that ModsNotes builds, for both
    /// the lobby list and the party list.
    /// </summary>
    private static readonly SolidColorBrush ModsNoteBrush = FrozenBrush(0xFF, 0x6B, 0x6B);

    /// <summary>Joins a game from the Nightwatch VPN lobby, as a guest or, when the host allows it,
    /// as an invader.</summary>
    private async void JoinLobbyGame(LobbyGame game, bool invade = false)
    {
        // A running game can't be moved into another world from here, so the player is only told
        // to restart; no pending join state is written on this path.
        if (Ws.Game.Running)
        {
            Prompt.Tell(Localization.T("Join ") + game.Name, Localization.T("Restart the game to join ") + game.Name + ".");
            return;
        }
        // Stays empty for an invasion: the invade branch never asks for a password, which matches
        // the invade button's tooltip that none is sent.
        var password = "";
        if (invade)
        {
            // Declining returns before any SeamlessSettings field is touched, so there is nothing
            // to undo.
            if (!Prompt.Confirm(Localization.T("Invade"),
                    string.Format(Localization.T("Invade {0}'s world? You join as a hostile phantom: the host and their guests can kill you and you can kill them. You go home when you die or when they die."), game.Name),
                    Localization.T("Invade")))
                return;
        }
        else if (game.Password)
        {
            // Lobby games start the prompt empty rather than with a remembered password; a null
            // result covers both cancel and a blank entry, and ends the join.
            var typed = AskPartyPassword(game.Name, "");
            if (typed is null) return;
            password = typed;
        }
        // These static fields are the hand-off to the game start that PlayOrStopAsync performs, so
        // they have to be in place before the await below.
        SeamlessSettings.PendingJoin = (game.JoinCode, password);
        SeamlessSettings.PendingInvade = invade;
        // A copy, so adding the party size never writes into game.Rules itself; a game without
        // rules starts from an empty dictionary.
        var rules = new Dictionary<string, string>(game.Rules ?? new Dictionary<string, string>());
        // PartySize turns the game's Max into the BB_PARTY_MAX value, overwriting any the host's
        // rules carried; when it gives nothing, the host's own value, if any, is left as sent.
        if (PartyDiscovery.PartySize(game.Max) is { } size) rules["BB_PARTY_MAX"] = size;
        // With no rules and no size nothing is stored, so PendingHostOptions keeps the null that
        // the finally block of an earlier join left.
        if (rules.Count > 0) SeamlessSettings.PendingHostOptions = rules;
        // The finally block runs whether the start succeeds or throws, so a later plain Play does
        // not reuse this lobby game, its password or its host options.
        try { await MainWindow.Instance.PlayOrStopAsync(); }
        finally
        {
            SeamlessSettings.PendingJoin = null;
            SeamlessSettings.PendingInvade = false;
            SeamlessSettings.PendingHostOptions = null;
        }
    }

    /// <summary>Fetches the mod manifest for the join rows, at most every five minutes.</summary>
    private void RefreshRowManifest()
    {
        // TickCount64 counts milliseconds, so 300_000 is five minutes: with the last fetch at
        // 1,000,000 and now 1,200,000 the difference is 200,000 and the call returns at once.
        if (Environment.TickCount64 - _rowManifestAt < 300_000) return;
        // The time is taken before the fetch starts, so a fetch still running, or one that failed,
        // also holds off the next attempt for five minutes.
        _rowManifestAt = Environment.TickCount64;
        // Fire and forget on the thread pool: the result lands in _rowManifest whenever it
        // arrives, and because both lists put the manifest's versions into their signatures, the
        // next timer tick redraws with it.
        _ = Task.Run(async () =>
        {
            // Network, cancellation and format errors leave _rowManifest as it was, possibly null,
            // and the advice works without manifest versions until a later fetch succeeds.
            try
            {
                _rowManifest = await CuratedMods.FetchManifestAsync(default);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException or InvalidDataException)
            {
            }
        });
    }

    /// <summary>Switches the game to the host's Nocturne version, downloading it when needed, and
    /// joins.</summary>
    private async void UseNocturneAndJoin(LobbyGame game, string version, TextBlock? hint)
    {
        // Same guard as JoinLobbyGame, here placed before any download can start.
        if (Ws.Game.Running)
        {
            Prompt.Tell(Localization.T("Join ") + game.Name, Localization.T("Restart the game to join ") + game.Name + ".");
            return;
        }
        // The manifest is copied to a local once, so the install check, the size shown and the
        // switch all use the same one even if a background fetch replaces the field meanwhile.
        var dir = GameEnvironment.ModsDir(S);
        var manifest = _rowManifest;
        // Reading the mods folder runs off the UI thread.
        var installed = await Task.Run(() => CuratedMods.Installed(dir, manifest));
        // A download is needed unless the installed kind is Known and its version equals the
        // host's, ignoring case: installed "1.2" for host "1.2" only switches, installed "1.1"
        // downloads.
        var download = installed.Kind != InstalledKind.Known
            || !string.Equals(installed.Version, version, StringComparison.OrdinalIgnoreCase);
        // The size is rounded up to whole decimal megabytes: 12,300,000 bytes gives 12.3 and shows
        // 13; without a manifest or a matching version entry it shows 0.
        var megabytes = manifest?.Find(version) is { } found ? (int)Math.Ceiling(found.Size / 1e6) : 0;
        var text = download
            ? string.Format(Localization.T("{0} plays with Nocturne {1}. It is downloaded now ({2} MB) and your game switches to Nocturne mode (your other mods are paused; My mods brings them back). Continue?"), game.Name, version, megabytes)
            : string.Format(Localization.T("{0} plays with Nocturne {1}. Your game switches to Nocturne mode (your other mods are paused; My mods brings them back). Continue?"), game.Name, version);
        // The confirm button names the same choice the text describes, download and join or switch
        // and join.
        if (!Prompt.Confirm(Localization.T("Nocturne"), text,
                download ? Localization.T("Download and join") : Localization.T("Switch and join")))
            return;
        try
        {
            // A Progress<T> created here on the UI thread posts each report back to it, so the
            // hint can be set directly; a fraction of 0.457 shows as 45%.
            var progress = new Progress<double>(f =>
            {
                if (hint is not null)
                    SetHint(hint, string.Format(Localization.T("Downloading Nocturne {0}: {1}%"), version, (int)(f * 100)));
            });
            await CuratedMods.UseNocturneAsync(S, dir, version, manifest, progress, default);
            // Settings are saved only after the switch completed without throwing.
            Ws.SaveSoon();
        }
        catch (Exception error) when (error is IOException or InvalidDataException or HttpRequestException or TaskCanceledException or UnauthorizedAccessException)
        {
            Prompt.Tell(Localization.T("Nocturne"), Localization.F($"Nocturne could not be set up: {error.Message}"));
            // After a failure the mods folder may be partly changed, so the lobby is forced to
            // redraw with fresh advice before returning.
            _lobbySignature = "\0";
            return;
        }
        // Forcing the redraw lets the row's advice reflect the new Nocturne; JoinLobbyGame then
        // checks the game again and asks for a password when the host has one.
        _lobbySignature = "\0";
        JoinLobbyGame(game);
    }

    /// <summary>
    /// For a lobby row: the join goes through JoinLobbyGame and the redraw clears the lobby's
    /// signature.
    /// </summary>
    private void UseWorldAndJoin(LobbyGame game, JoinChoice advice, TextBlock? hint) =>
        UseWorldAndJoin(game.Name, game.Mods, advice, hint, () => JoinLobbyGame(game), () => _lobbySignature = "\0");

    /// <summary>
    /// For a party found on a local network: JoinParty joins, and the party list's signature is the
    /// one cleared.
    /// </summary>
    private void UseWorldAndJoin(FoundParty party, JoinChoice advice, TextBlock? hint) =>
        UseWorldAndJoin(party.Info.Name, party.Mods, advice, hint, () => JoinParty(party), () => _partySignature = "\0");

    /// <summary>Builds the host's randomized world when it isn't here yet, switches the game to it
    /// and joins; one build at a time.</summary>
    private async void UseWorldAndJoin(string name, string mods, JoinChoice advice, TextBlock? hint, Action join, Action redraw)
    {
        // Same restart guard as the other join paths.
        if (Ws.Game.Running)
        {
            Prompt.Tell(Localization.T("Join ") + name, Localization.T("Restart the game to join ") + name + ".");
            return;
        }
        // A press while another build runs is ignored without a message.
        if (_worldBuilding) return;
        if (!Prompt.Confirm(Localization.T("Randomized world"),
                string.Format(Localization.T("{0} plays a randomized world. It is built now, which can take a few minutes, and your game switches to it (your other mods are paused; My mods brings them back). Continue?"), name),
                Localization.T("Build world and join")))
            return;
        // Set only after the prompt, so declining never leaves the flag on; from here on the
        // finally block below clears it.
        _worldBuilding = true;
        var dir = GameEnvironment.ModsDir(S);
        // Read once, so the whole build and any Nocturne download use one manifest.
        var manifest = _rowManifest;
        // Each step shows on the world build's bar and on the row's hint line.
        void Step(double fraction, string text)
        {
            ShowWorldBuild(fraction, text);
            if (hint is not null) SetHint(hint, text);
        }
        // The host's Nocturne is downloaded first when the world is built on it.
        Task Build(JoinChoice choice, Action<double, string> step) => CuratedMods.UseWorldAsync(S, dir, choice, manifest,
            new Progress<double>(f => step(f, string.Format(Localization.T("Downloading Nocturne {0}: {1}%"), choice.Version, (int)(f * 100)))),
            hostLabel: mods, buildProgress: step);
        // Returns a Task because WorldRejoin.RunAsync takes it as a step to await; the work itself
        // completes synchronously.
        Task Join()
        {
            Ws.SaveSoon();
            // The bar is hidden before the join so it does not stay up over the game start.
            _worldBuild.Visibility = Visibility.Collapsed;
            // The row's advice changes now that the world is in place, so the list is redrawn.
            redraw();
            // join starts an async void method, so this returns before the game start ends.
            join();
            return Task.CompletedTask;
        }
        try
        {
            // WorldRejoin marks this host as tried, so the automatic retry after a refused join
            // does not build its world again. A press for a host tried before builds once more.
            if (!await WorldRejoin.RunAsync(mods, advice, () => Task.CompletedTask, Build, Join, Step))
            {
                // When RunAsync reports false, this branch does the build itself: the bar starts
                // at zero, Build runs with the same Step reporting, and Join follows only if the
                // build did not throw.
                Step(0, Localization.T("Building the host's world…"));
                await Build(advice, Step);
                await Join();
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or HttpRequestException
            or OperationCanceledException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Hidden here because Join, which hides it on success, was never reached.
            _worldBuild.Visibility = Visibility.Collapsed;
            Prompt.Tell(Localization.T("Randomized world"), Localization.F($"The world could not be built: {error.Message}"));
            // The mods folder may have changed (a Nocturne download), so the row is drawn again.
            redraw();
        }
        finally
        {
            // Cleared on success, failure and cancellation alike; since join runs as async void, a
            // new build can start while the game start of the last one is still in progress.
            _worldBuilding = false;
        }
    }

    /// <summary>Shows the world build's progress bar and current step.</summary>
    private void ShowWorldBuild(double fraction, string text)
    {
        _worldBuild.Visibility = Visibility.Visible;
        // The bar's Maximum is 1, so the fraction is clamped into 0..1: 1.3 draws a full bar and
        // -0.1 an empty one.
        _worldBuildBar.Value = Math.Clamp(fraction, 0, 1);
        SetHint(_worldBuildText, text);
    }

    /// <summary>Where the lobby poller asks: a test target when set, otherwise the lobby server
    /// inside the tunnel, from the tunnel's own address.</summary>
    private (IPEndPoint, string?)? LobbySource()
    {
        // Null means there is no endpoint to ask: the lobby is off outside join mode, or the
        // tunnel has no address yet.
        if (!_lobbyOn) return null;
        // A test target skips the tunnel and gives no source address.
        if (VpnLobby.TestTarget() is { } test) return (test, null);
        if (VpnLobby.TunnelIp(_adapters) is not { } tunnel) return null;
        // The lobby server's fixed address and port, paired with the tunnel's own address to send
        // from.
        return (new IPEndPoint(IPAddress.Parse(VpnLobby.Address), VpnLobby.Port), tunnel);
    }

    /// <summary>Redraws the Nightwatch VPN lobby list when anything it shows has changed.</summary>
    private void RefreshLobby()
    {
        // Outside join mode the list is left as last drawn.
        if (!_lobbyOn) return;
        // A test target counts as reachable even without a tunnel.
        var testing = VpnLobby.TestTarget() is not null;
        var reachable = testing || VpnLobby.TunnelIp(_adapters) is not null;
        // Without a poller the list is empty; the search filter runs before LobbyListRules, so the
        // total and hidden counts cover matching games only.
        var games = VpnLobby.Rows(_lobby?.Games ?? new List<LobbyGame>(), testing)
            .Where(g => CoopHostMode.MatchesSearch(g.Name, _searchBox.Text))
            .ToList();
        // The release's build prefix is what each game's Build is matched against, both for hiding
        // other versions and for each row's button.
        var build = PartyDiscovery.BuildPrefix(Updater.ReleaseVersion());
        var (rows, total, hidden) = LobbyListRules.Apply(games, build,
            S.Bool("lobby_hide_full"), S.Bool("lobby_hide_wrong_build"), S.Bool("lobby_no_password"));
        // May start a background fetch; the manifest read on the next line is whatever arrived so
        // far, possibly null.
        RefreshRowManifest();
        var manifest = _rowManifest;
        // Hashes are refreshed only when there are rows that may need advice.
        if (rows.Count > 0) PartyHashes.Refresh(S, Ws.Game.Running);
        // True when some row's world description has "m:" in its fifth item; CuratedMods.Local is
        // told so when it reads the local mods.
        var modWorlds = rows.Any(g =>
            CuratedMods.WorldOf(CuratedMods.ModsPart(g.Mods), out _)?.Item5?.Contains("m:") == true);
        // When no row carries mods and the player is in "my" mode, a LocalMods is built from the
        // mod count and the current hashes instead of a full read through CuratedMods.Local.
        var local = !rows.Any(g => g.Mods.Length > 0) && CuratedMods.Mode(S) == "my"
            ? new LocalMods("my", null, CuratedMods.MyModsCount(S, GameEnvironment.ModsDir(S)),
                PartyHashes.Current.Mods, PartyHashes.Current.Patches, null, false, null, null, null)
            : CuratedMods.Local(S, GameEnvironment.ModsDir(S), manifest, modWorlds);
        var versions = manifest?.Versions.Select(v => v.Version).ToList();

        var answered = _lobby?.Answered ?? false;
        // The signature joins everything the hints and cards show, the local mods through their
        // string form; the same inputs give the same string, while a changed player count, search
        // text or manifest gives a new one.
        var signature = total + "|" + hidden + "|" + _searchBox.Text + "|" + reachable + "|" + answered + "|" + local + "|"
            + (versions is null ? "-" : string.Join(",", versions)) + "|"
            + string.Join(";", rows.Select(g => $"{g.Name}/{g.Ip}/{g.Port}/{g.Players}/{g.Max}/{g.Build}/{g.Password}/{g.Invaders}/{g.Mods}"));
        // Unchanged: the existing cards stay, so the one-second timer does not rebuild an
        // unchanged list.
        if (signature == _lobbySignature) return;
        _lobbySignature = signature;

        // The first true case wins: no tunnel, then no answer from the lobby, then no games
        // (worded for a search when one is typed); otherwise the hint is empty.
        SetHint(_lobbyHint, !reachable ? Localization.T("Connect to the Nightwatch VPN to see its games.")
            : !(_lobby?.Answered ?? false) ? Localization.T("Waiting for the lobby…")
            : total == 0
                ? _searchBox.Text.Trim().Length > 0 ? Localization.T("No matching parties.") : Localization.T("No games on the Nightwatch VPN right now.")
            : "");
        SetHint(_lobbyCount, string.Format(Localization.T("{0} lobbies, {1} hidden"), total, hidden));
        // The scroll position is kept across the rebuild and put back after layout at the end.
        var offset = _lobbyScroll.VerticalOffset;
        _lobbyList.Children.Clear();
        foreach (var game in rows)
        {
            // sameBuild is tested before open, so a game of another version reads "Different
            // version" even when it is also full.
            var sameBuild = PartyDiscovery.BuildMatches(game.Build, build);
            var open = sameBuild && game.Players < game.Max;
            // The advice compares the host's mods with the player's and with the manifest's
            // versions.
            var advice = CuratedMods.JoinAdvice(game.Mods, local, versions);
            // Declared before the button so the click handler captures this variable; it receives
            // the card's hint line only after Card runs, which is before any click can happen.
            TextBlock? rowHint = null;
            // The Nocturne path needs a version to install, so advice without one falls through to
            // the other labels.
            var useNocturne = open && advice.Kind == JoinKind.GetNocturne && advice.Version is not null;
            var buildWorld = open && advice.Kind == JoinKind.BuildWorld;
            var join = SmallButton(
                !sameBuild ? Localization.T("Different version")
                : !open ? Localization.T("Full")
                : useNocturne ? string.Format(Localization.T("Use Nocturne {0} and join"), advice.Version)
                : buildWorld ? Localization.T("Build world and join")
                : Localization.T("Join"),
                (SymbolRegular)0xF4E5,
                (_, _) =>
                {
                    // advice.Version is non-null here because useNocturne required it.
                    if (useNocturne) UseNocturneAndJoin(game, advice.Version!, rowHint);
                    else if (buildWorld) UseWorldAndJoin(game, advice, rowHint);
                    else JoinLobbyGame(game);
                },
                ControlAppearance.Secondary);
            // Closed rows keep their label but can't be pressed.
            join.IsEnabled = open;
            UIElement action = join;
            // Invading needs the same build and a host that allows it; the invade button is placed
            // before the join button.
            if (sameBuild && game.Invadable)
            {
                var invadeButton = SmallButton(Localization.T("Invade"), (SymbolRegular)0xF6BF,
                    (_, _) => JoinLobbyGame(game, invade: true), ControlAppearance.Secondary);
                // The symbol icon is dropped and the content rebuilt below as the sword shape,
                // turned 45 degrees, next to the text.
                invadeButton.Icon = null;
                var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                content.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Sword,
                    Width = 18,
                    Height = 18,
                    Stretch = Stretch.Uniform,
                    Fill = Brushes.White,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    LayoutTransform = new RotateTransform(45),
                });
                content.Children.Add(new TextBlock { Text = Localization.T("Invade"), VerticalAlignment = VerticalAlignment.Center });
                invadeButton.Content = content;
                Tint(invadeButton, true);
                invadeButton.ToolTip = Localization.T("Join as a hostile phantom. The host allows invasions: no password is needed or sent.");
                action = Row(invadeButton, join);
            }
            // The globe shows only for games without a password.
            var card = Card((SymbolRegular)0xF5A9, game.Name, null,
                WithAccessMark(!game.Password, LockInfo(game.Password), action), out var hintLine);
            rowHint = hintLine;
            // Full rows and rows of another version are dimmed.
            if (!open) card.Opacity = 0.6;
            // One label wins: a randomized world (with the Nocturne it is built on, if any), else
            // Nocturne with its version, else "Modded" for any other mods part, else nothing.
            var modsText = CuratedMods.WorldOf(CuratedMods.ModsPart(game.Mods), out _) is not null
                ? " · " + Localization.T("Randomized world")
                    + (CuratedMods.NocturneOf(game.Mods) is { } worldNocturne ? " (Nocturne " + worldNocturne + ")" : "")
                : CuratedMods.NocturneOf(game.Mods) is { } nocturne ? " · Nocturne " + nocturne
                : CuratedMods.ModsPart(game.Mods).Length > 0 ? " · " + Localization.T("Modded")
                : "";
            // For example "Nightwatch Online · 2 / 4 · " followed by the host's version and the
            // mods label, with a second line when the host's build differs.
            SetHint(hintLine, Localization.T("Nightwatch Online") + " · " + game.Players + " / " + game.Max + " · "
                + VpnLobby.VersionOf(game.Build) + modsText
                + (sameBuild ? "" : "\n" + Localization.T("This host runs another version of the co-op: update the launcher or ask the host to.")));
            // Each note is inserted right after the hint line, which pushes earlier inserts down;
            // going through the notes in reverse therefore leaves them in their original order.
            if (sameBuild && hintLine.Parent is Panel parent)
            {
                foreach (var note in ModsNotes(advice, hintLine.FontSize).Reverse())
                    parent.Children.Insert(parent.Children.IndexOf(hintLine) + 1, note);
            }
            _lobbyList.Children.Add(card);
        }
        // Layout runs first so the scroll extent includes the new cards; otherwise the old offset
        // would be clamped against the still empty extent.
        _lobbyScroll.UpdateLayout();
        _lobbyScroll.ScrollToVerticalOffset(offset);
    }

    /// <summary>The lines under a row that say how the player's mods differ from the host's.</summary>
    private static IEnumerable<TextBlock> ModsNotes(JoinChoice advice, double fontSize)
    {
        // At most three notes come out: the missing Nocturne, a world problem, and one of three
        // lines on mods and patches.
        var modsDiffer = advice.Kind is JoinKind.Modded or JoinKind.MismatchJoinAnyway;
        if (advice.Kind == JoinKind.NocturneNotAvailable)
            yield return NocturneNote(advice, fontSize);
        if (CuratedMods.WorldProblemText(advice) is { } problem)
            yield return NoteLine(problem, fontSize);
        // When both mods and patches differ, one combined line replaces the two separate ones.
        if (modsDiffer && advice.PatchesDiffer)
            yield return NoteLine(Localization.T("Mods and patches differ: enable the same mods and patches and try again."), fontSize);
        else if (modsDiffer)
            yield return NoteLine(Localization.T("Mods mismatch: enable the same mods and try again."), fontSize);
        else if (advice.PatchesDiffer)
            yield return NoteLine(Localization.T("Patches differ: turn on the same patches as the host (a mod's own patch counts too)."), fontSize);
    }

    /// <summary>
    /// The hint line's font size is passed in so the notes match the row they sit under.
    /// </summary>
    private static TextBlock NoteLine(string text, double fontSize) => new()
    {
        Foreground = ModsNoteBrush,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 0),
        FontSize = fontSize,
        Text = text,
    };

    /// <summary>"Nocturne is not installed", with a link to the Workshop's mods section.</summary>
    private static TextBlock NocturneNote(JoinChoice advice, double fontSize)
    {
        // Built empty so its Inlines can be filled with text and a link.
        var note = NoteLine("", fontSize);
        var parts = string.Format(Localization.T("You do not have Nocturne {0} installed. Install it in the {1}."), advice.Version, "\u0001")
            .Split('\u0001');
        note.Inlines.Add(new Run(parts[0]));
        var link = new Hyperlink(new Run(Localization.T("Workshop")))
        {
            Foreground = ModsNoteBrush,
            TextDecorations = System.Windows.TextDecorations.Underline,
            Cursor = Cursors.Hand,
        };
        // The link opens the Workshop page at its mods section.
        link.Click += (_, _) => OpenModsPage();
        note.Inlines.Add(link);
        // A translation without the {1} slot yields a single part, so the link then ends the line.
        if (parts.Length > 1) note.Inlines.Add(new Run(parts[1]));
        return note;
    }

    /// <summary>A globe for an open party or a padlock for a protected one, in front of the join
    /// button; the tooltip says which.</summary>
    private static StackPanel WithAccessMark(bool isPublic, string info, UIElement join)
    {
        FrameworkElement mark;
        if (isPublic)
        {
            // Public parties show a filled symbol; the brush follows the theme through the
            // resource reference.
            mark = new SymbolIcon { Symbol = (SymbolRegular)0xF45B, FontSize = 20, Filled = true };
            mark.SetResourceReference(TextElement.ForegroundProperty, "TextFillColorPrimaryBrush");
        }
        else
        {
            // A protected party shows the Padlock geometry, filled with the same theme brush.
            var padlock = new System.Windows.Shapes.Path { Data = Padlock, Width = 20, Height = 20, Stretch = Stretch.Uniform };
            padlock.SetResourceReference(Shape.FillProperty, "TextFillColorPrimaryBrush");
            mark = padlock;
        }
        // A transparent background makes the whole padded area respond to the mouse, so the
        // tooltip appears anywhere around the mark, not only on its filled pixels.
        var holder = new Border
        {
            Child = mark,
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            ToolTip = info,
        };
        // Screen readers get the same text as the tooltip.
        AutomationProperties.SetName(holder, info);
        // 150 ms instead of WPF's default initial tooltip delay.
        ToolTipService.SetInitialShowDelay(holder, 150);
        return new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { holder, join },
        };
    }

    /// <summary>
    /// Used for lobby rows, and for party rows that take a password or are open.
    /// </summary>
    private static string LockInfo(bool password) => password
        ? Localization.T("This party has a password.")
        : Localization.T("No password: anyone who sees the party can join.");
}
