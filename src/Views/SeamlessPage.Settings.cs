/*
 * Builds the rules and per-player tabs and keeps their visibility in step with the party mode.
 * Rows and Section put each panel into _byMode with a predicate on party_mode; ShowMode walks that
 * list, shows the tabs that fit the mode, moves the check panel, and then refreshes the route, the
 * public address and the listener. Rules kept in the game's settings file are read and written
 * through Ini.Get and Ini.Set, launcher settings through S, and PartyInfo supplies the explanation
 * under each row by key. The save tools at the end ask before each step and show the errors they
 * catch as messages.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Path = System.IO.Path;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace BloodborneLauncher.Views;

public sealed partial class SeamlessPage
{
    /// <summary>
    /// Drawn on the invade button, turned 45 degrees there; "F0" selects the even-odd fill rule of
    /// WPF path markup.
    /// </summary>
    private static readonly Geometry Sword = Geometry.Parse(
        "F0 M12 0.5 L13.9 3.6 V14.4 H10.1 V3.6 Z M6.4 14.4 H17.6 V16.6 H6.4 Z M10.9 16.6 H13.1 V20.3 H10.9 Z M10.2 21.6 A1.8 1.8 0 1 0 13.8 21.6 A1.8 1.8 0 1 0 10.2 21.6 Z");

    /// <summary>
    /// Drawn by WithAccessMark in front of the join button of a password-protected row.
    /// </summary>
    private static readonly Geometry Padlock = Geometry.Parse(
        "F0 M6.25 11 V7.75 A5.75 5.75 0 0 1 17.75 7.75 V11 H15.55 V7.75 A3.55 3.55 0 0 0 8.45 7.75 V11 Z M4.7 11 H19.3 V20.8 A1.2 1.2 0 0 1 18.1 22 H5.9 A1.2 1.2 0 0 1 4.7 20.8 Z M11.45 18.8 V16.7 A1.2 1.2 0 1 1 12.55 16.7 V18.8 Z");

    /// <summary>A character in the party save, as the offline tool lists it.</summary>
    private sealed record OfflineCharacter(int slot, string name, int level, string? replaces);

    /// <summary>
    /// Any non-empty mode counts as being in a party, so "host" and "join" both qualify.
    /// </summary>
    private static bool InParty(string mode) => mode.Length > 0;

    private static bool Hosting(string mode) => mode == "host";

    private static bool Joining(string mode) => mode == "join";

    /// <summary>Shows the sections, tabs and checks that belong to the current party mode.</summary>
    private void ShowMode()
    {
        var mode = S.Str("party_mode");
        // Each registered panel shows exactly when its predicate accepts the current mode.
        foreach (var (panel, when) in _byMode)
            panel.Visibility = when(mode) ? Visibility.Visible : Visibility.Collapsed;
        var shown = 0;
        // Tabs are counted as they are shown, and the bar gets 112 units per tab: three shown tabs
        // make it 336 wide.
        for (var tab = 0; tab < _tabPages.Length; tab++)
        {
            _tabs.SetVisible(tab, TabShown(tab, mode));
            if (TabShown(tab, mode)) shown++;
        }
        _tabs.Width = shown * 112;
        // The remembered tab is shown again; ShowTab falls back to the first tab when the mode
        // hides it.
        ShowTab(s_tab, false);
        // The check panel can sit in only one pane, so it moves to the one the mode shows.
        MoveTo(_checkPanel, Joining(mode) ? _joinChecks : _hostChecks);
        // Values edited on the other pane are copied into this pane's boxes.
        SyncSharedRows();
        // A mode change changes what the route, the public lookup and the listener should do, so
        // each runs now instead of waiting for a tick.
        UpdateRoute();
        RefreshPublic();
        StartListener();
    }

    /// <summary>The explanation under each party rule, by its key.</summary>
    private static string? PartyInfo(string key) => key switch
    {
        "party_kill_record" => Localization.T("A party kill stays dead for everyone, even when maps reload, until a rest."),
        "party_gather" => Localization.T("Party > Gather the party brings every guest to you; each guest is asked first."),
        "party_guest_gather" => Localization.T("On by default. A guest may use Party > Gather the party too: the host and the other guests are asked and come to that guest by an in-world warp, never through a loading screen. Off: only the host gathers. The host's rule: guests follow it."),
        "party_layer_travel" => Localization.T("On by default. In the host's Chalice Dungeon a lamp lists the Hunter's Dream and every lit lamp of the dungeon, and the party goes with the host. Off: the lamp only offers the way back to the Hunter's Dream. The host's rule: guests follow it."),
        "party_npc_mirror" => Localization.T("An NPC gone from your world is gone for guests too."),
        "party_covenant_per_player" => Localization.T("Annalise's, Alfred's and Valtr's quest outcomes stay in each player's own save."),
        "party_travel_vote" => Localization.T("Party travel by lamp, headstone or Hunter's Mark needs every member's approval; one refusal cancels it."),
        "party_npc_fights" => Localization.T("A hunter NPC that turns hostile is hostile to guests too, so everyone can fight it."),
        "party_boss_share" => Localization.T("A boss in a party fight turns on each hunter in reach in turn instead of keeping to the nearest one. The host's rule."),
        "party_any_kidnap" => Localization.T("A Snatcher grabbing a guest takes the whole party to the Hypogean Gaol, just as when it grabs the host."),
        "party_friendly_fire" => Localization.T("Party members can hurt each other; being killed by a party member counts as a normal death."),
        "party_boss_drops" => Localization.T("The item a world boss drops for you also goes to every guest who is there when it dies, once, in their own save. Key and unique items already reach every guest and are not given twice."),
        "party_pvp_full_hp" => Localization.T("While friendly fire is on, hunters who joined keep their full maximum health (no phantom health cut), so a duel is fair. Switching keeps each hunter's health at the same fraction. Off: the phantom health cut applies in PvP too. The host's rule: guests follow it."),
        "party_share_lamps" => Localization.T("A lamp any party member lights is lit for everyone, in each save."),
        "party_guests_bring_lamps" => Localization.T("A joining guest's own lamps light up in your world too. Requires Shared lamps."),
        "party_rot" => Localization.T("Each death adds a penalty, stacking up to five times; resting at a lamp removes it."),
        "party_rot_cleanse_boss" => Localization.T("A boss's death removes all rot from everyone in the host's world. Requires Rot on death."),
        "party_rot_cleanse_killer" => Localization.T("When the enemy that killed you dies, the rot from that death is removed. Requires Rot on death."),
        "party_rot_extra" => Localization.T("Off by default. A death may also add a stack that slows your stamina recovery by 15 %. Requires Rot on death."),
        "party_look_sync" => Localization.T("On by default. When your appearance changes (the Dream's mirror or any editor), the other players see the new look at once, without a reload."),
        "party_map_marks" => Localization.T("On by default. A spot you mark on the in-game map (right click, P or R3) shows on every companion's map, and theirs on yours."),
        "party_parallel_follow" => Localization.T("On by default. When the host travels by lamp, headstone or Hunter's Mark, your game starts loading at once, behind one loading screen, instead of after the host's load."),
        "party_load_beside" => Localization.T("On by default. A party travel's load puts you beside the host, with no jump after the loading screen."),
        "party_quick_rejoin" => Localization.T("On by default. Party > Rejoin in the host's world reloads you beside the host with one loading screen, without leaving and going home first."),
        "party_settled_drop" => Localization.T("On by default. In a party the loading screen stays up until the world runs smoothly (at most 3 seconds more)."),
        "party_nw_direct" => Localization.T("Off by default. Over the Nightwatch VPN, a party member who also allows it is tried directly for about 3 seconds and used only if clearly faster than the tunnel. That member then sees your public IP. Takes effect at the next party link."),
        "party_rot_cleanse_echoes" => Localization.T("Retrieving your Blood Echoes removes the rot from the death that dropped them. Requires Rot on death."),
        "party_boss_hp" => Localization.T("Controls how much boss health scales for each additional guest."),
        "party_boss_damage" => Localization.T("Controls how much boss damage scales for each additional guest."),
        "party_boss_poise" => Localization.T("Controls how much boss poise scales for each additional guest."),
        "party_enemy_hp" => Localization.T("Controls how much enemy health scales for each additional guest."),
        "party_enemy_damage" => Localization.T("Controls how much enemy damage scales for each additional guest."),
        "party_enemy_poise" => Localization.T("Controls how much enemy poise scales for each additional guest."),
        "party_chat" => Localization.T("On by default. T (keyboard) or touchpad + L1 (pad: a list of short lines) writes to the party; lines show in your colour."),
        "party_give_items" => Localization.T("On by default. On: an item's menu in the inventory has Give, to send consumables or materials to another hunter, and you accept theirs. Off: others' gifts are refused. Each player sets their own."),
        "party_chat_receive" => Localization.T("With party chat on: show the lines the other hunters write (off = mute them)."),
        "party_hide_bad_names" => Localization.T("On: a hateful player name shows as Hunter and a short code on your screen (display only)."),
        "party_hud" => Localization.T("Shows companions' names, health and where they are, in the bottom left corner. Party mode only."),
        "party_conn_warnings" => Localization.T("A notice with the fix when the Windows Firewall, the router or a wrong address keeps the party from working. Each at most once per session. Your own setting, not a host rule."),
        "party_name_tags" => Localization.T("On: our name plates above companions, never hidden by walls. Off: the game's own plate."),
        "party_pings" => Localization.T("Touchpad + R3, or the Ping key (default B, under Controls), marks where you look. Everyone sees the mark for 10 s."),
        "party_through_walls" => Localization.T("A small marker with the distance on each companion on your map, also behind walls."),
        "party_glow_off" => Localization.T("On: other hunters look like normal hunters on your screen. Off: the game's blue phantom glow."),
        "party_toasts" => Localization.T("A short notice in a top corner when a hunter joins, leaves or travels."),
        "party_item_notices" => Localization.T("A short notice when a key or unique item, a weapon or a rune is shared with the party. Never for ordinary pickups. Shows only while join, leave and travel notices are on."),
        "party_splitscreen" => Localization.T("For several game windows on one screen (the Nucleus Co-op splitscreen mod): the party HUD shows only the compass, with no name tags, and party messages are cut to errors only."),
        "party_messages" => Localization.T("Which party notices and message boxes show: all, only errors (connection lost or unstable, a refused or failed join, a desync), or none. Splitscreen mode turns All into Errors only."),
        "party_npc_talk" => Localization.T("See and hear the NPC conversations of companions near you (subtitles, choices, gifts)."),
        "party_guest_lamps" => Localization.T("Guests may use lamps and headstones; the whole party travels with them. Needs a restart."),
        "party_key_view" => Localization.T("While you are a guest, your own keys and badges show in Key Items; off shows the game's empty list. Takes effect on the next game start."),
        "party_key_items_summoned" => Localization.T("While you are a guest, a key the host's world gives you is yours at once (needs Own key items as a guest). Off: the key waits until you are back in your own world."),
        "party_npc_talk_range" => Localization.T("How close a companion has to be for you to see their NPC conversation."),
        "party_overhead" => Localization.T("What shows above companions in view, only for you: nothing, name, name and level, name and health, name and deaths, or name and ping."),
        "party_grant_bells" => Localization.T("Gives the Beckoning Bell and Small Resonant Bell after the prologue, for ringing by hand. Takes effect on the next game start."),
        "party_give_gear" => Localization.T("On by default. On: a weapon's or armor's menu in the inventory has Give, to send it to another hunter (a weapon keeps its upgrade level and blood gems), and you accept theirs. Never worn or story gear. Each player sets their own."),
        "party_guest_altar" => Localization.T("On by default. On: as a guest you can use the Ritual Altar in the host's Hunter's Dream, with your own chalice and materials. Your own setting."),
        "party_glyph_list" => Localization.T("On by default. At the Ritual Altar, Search by Chalice Glyph first shows a list of the party's glyphs to pick from (your own dungeons, the guests' dungeons and the shipped list), then the code keyboard: typing a code still works. Pick one and the whole party enters that dungeon together. Your own setting."),
        "chalice_glyphdb" => Localization.T("On by default. At the Ritual Altar, Search by Chalice Glyph also offers the community's glyph list (Grimwald's list on GitHub, Nexus mod 121), grouped by purpose: farming, equipment, blood gems. The launcher fetches the list from GitHub when this is turned on and before a game start (at most once a week), keeps it in your own data folder and checks every entry; creators' names are never kept. Works solo or as host."),
        "chalice_glyph_browser" => Localization.T("On by default. At the Ritual Altar, the Chalice Glyph Browser shows the community glyphs as a list of cards with tabs, a search bar and an on-screen keyboard for controllers, instead of the text list. Chalice Dungeon Search is hidden while it is on. Needs Community Chalice glyphs. Joining needs a party (host, or a party of one); not in plain single player."),
        "party_open_any_level" => Localization.T("An open game is held to the game's co-op level range (a level 100 host takes 60 to 140). On: any level can join it, and nobody is removed later. Password and party-code joins never had a range; invaders keep theirs."),
        "party_open_world" => Localization.T("Removes co-op walls on area borders so the party can walk anywhere. The host's rule: guests follow it."),
        "party_guest_respawn" => Localization.T("A guest who dies comes back at the host's last lamp and is summoned again, instead of being sent home. The host's rule: guests follow it."),
        "party_guest_refill" => Localization.T("Guests' Blood Vials and Quicksilver Bullets refill when the host rests, dies or travels. The host's rule: guests follow it."),
        "party_chalice_rejoin" => Localization.T("If a death or forced trip takes a guest out of the host's dungeon, the guest is summoned back. Leaving by choice: use Rejoin. The host's rule."),
        "party_guest_mark" => Localization.T("A guest's Hunter's Mark asks whether to travel alone or with the party; off uses the game's own behavior. Takes effect on the next game start."),
        "party_full_rewards" => Localization.T("While you are a guest, receive full Blood Echoes and enemy drops like the host; off uses the game's co-op amounts. Takes effect on the next game start."),
        "party_items" => Localization.T("Key items and unique items the host picks up or is given (a key, a badge, a gift that exists only once) are given to each guest too, once, in their own world. Ordinary pickups such as vials, bullets and materials are not copied. Takes effect on the next game start."),
        "party_progress" => Localization.T("Bosses, lamps, shortcuts and key events are copied into every guest's save. Applies to host and guests on the next game start."),
        "party_progress_npc" => Localization.T("The first NPC quest choice anyone makes applies to every save (needs Shared progression). Takes effect on the next game start."),
        "party_story" => Localization.T("Guests see the host's cutscenes, time of day and ending. Applies to host and guests on the next game start."),
        "party_story_mirror" => Localization.T("A guest in the host's world watches cutscenes with the host; off lets the guest watch them later in their own world. The host's rule: guests follow it."),
        "party_guest_revive_inplace" => Localization.T("A guest who dies gets up at the host's lamp right away, with no loading screen (after a fall: the respawn load). Off: every death takes the respawn loading screen. The host's rule: guests follow it."),
        "party_level_sync" => Localization.T("As in the game's own co-op: a hunter whose level is above the host's range is scaled down while it plays in the host's world (less maximum health and stamina, less defence and resistance) and gets a blue icon by its name. Anyone can still join at any level. Off: everyone keeps full stats. The host's rule: guests follow it."),
        "party_phantom_hp" => Localization.T("Off by default. As in the game's own co-op: hunters who join a party have 30 % less maximum health. Off: full maximum health for everyone. The host's rule: guests follow it."),
        "party_skip_prologue" => Localization.T("A new character (one that has not finished the prologue) skips the clinic and the first dream visit: the prologue's story flags are set, the starting weapons are given and the hunter appears at the first lamp in the city, ready for the party. Characters past the prologue are never touched. Off: the prologue is played as in the game. The host's rule, read when the character starts."),
        "party_restart" => Localization.T("Automatically restarts the game after a crash and rejoins the party."),
        "party_guest_insight" => Localization.T("Controls the Insight you receive as a guest when the host kills a boss. Takes effect on the next game start."),
        "party_start" => Localization.T("Each new character normally completes its own prologue first; Right away starts the party at once. The host's rule, read at game start: a guest must have the same value, or the host refuses the join."),
        _ => null,
    };

    /// <summary>The rules read when the game starts.</summary>
    private void StartupRows(Panel into)
    {
        // Game-start rules in the game's settings file, all three on by default.
        IniToggles(into,
            ("party_guest_lamps", Localization.T("Guests use lamps"), true),
            ("party_guest_mark", Localization.T("Guests can use Hunter's Mark"), true),
            ("party_full_rewards", Localization.T("Full Blood Echo rewards"), true));
        // The shown value is what SeamlessSettings.StartupValue returns for the stored setting,
        // with "parity" when none is stored; choosing a value writes the setting directly.
        ComboRow((SymbolRegular)0xF5A9, Localization.T("Insight for bosses"), PartyInfo("party_guest_insight"),
            [
                new(Localization.T("Same as host"), "parity"),
                new(Localization.T("Full bonus"), "full"),
                new(Localization.T("Game's own"), "0"),
            ],
            () => SeamlessSettings.StartupValue("party_guest_insight", Ini.Get("party_guest_insight", "parity")),
            v => Ini.Set("party_guest_insight", v), into);
        // Unlike the rows around it, this value lives in the launcher settings S, not in the
        // game's settings file.
        ComboRow((SymbolRegular)0xF606, Localization.T("Party starts"), PartyInfo("party_start"),
            [
                new(Localization.T("After the prologue"), "prologue_solo"),
                new(Localization.T("Right away"), "immediate"),
            ],
            () => SeamlessSettings.StartupValue("party_start", S.Str("party_start")),
            v => S.Set("party_start", v), into);
        // Added after the two combos so it appears below them.
        IniToggles(into, ("party_items", Localization.T("Key items for every player"), true));
    }

    /// <summary>A panel of rows shown for the modes <paramref name="when"/> accepts.</summary>
    private StackPanel Rows(Func<string, bool> when, Panel? into = null)
    {
        // Added to the given panel or, when none is given, to the current Target tab.
        var rows = new StackPanel();
        (into ?? Target).Children.Add(rows);
        // Registered so ShowMode shows or collapses it with the mode.
        _byMode.Add((rows, when));
        return rows;
    }

    /// <summary>Switches for rules stored in the game's settings file, with their explanations.
    /// Turning on the community glyph list fetches it at once.</summary>
    private ToggleSwitch[] IniToggles(Panel into, params (string Key, string Title, bool Fallback)[] rows) =>
        rows.Select(row => ToggleRow((SymbolRegular)0xF5A9, row.Title, PartyInfo(row.Key),
            () => Ini.Get(row.Key, row.Fallback ? "1" : "0") == "1",
            v =>
            {
                // Switches store "1" or "0"; the row's fallback becomes the default string handed
                // to Ini.Get, so an unset key reads as that fallback.
                Ini.Set(row.Key, v ? "1" : "0");
                // Only turning the community glyph list on starts a refresh; turning it off just
                // writes the setting.
                if (row.Key == "chalice_glyphdb" && v)
                    ChaliceGlyphDb.StartRefresh(GameEnvironment.UserDir(S), line => Ws.Log(line, LogLevel.Info), false);
            }, into)).ToArray();

    /// <summary>
    /// A section is a titled group followed by a panel of rows, both tied to the same predicate.
    /// </summary>
    private StackPanel Section(string title, Func<string, bool> when)
    {
        // The group header is registered with the same predicate as its rows, so it hides and
        // shows together with them.
        _byMode.Add((Group(title, null), when));
        return Rows(when);
    }

    /// <summary>Indented rows that show only while <paramref name="master"/> is on.</summary>
    private StackPanel Under(ToggleSwitch master, Panel into)
    {
        // Indented by 28 under the master switch.
        var rows = new StackPanel { Margin = new Thickness(28, 0, 0, 0) };
        into.Children.Add(rows);
        // show() runs once now for the stored state, and then on each Click of the master switch.
        Action show = () => rows.Visibility = master.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        master.Click += (_, _) => show();
        show();
        return rows;
    }

    /// <summary>Tab 1 is the host's; tabs 2 and 3 need a party mode.</summary>
    private static bool TabShown(int tab, string mode) => tab switch
    {
        1 => Hosting(mode),
        2 or 3 => InParty(mode),
        _ => true,
    };

    private void ShowTab(int tab, bool scroll)
    {
        // A tab the current mode hides gives way to the first tab.
        if (!TabShown(tab, S.Str("party_mode"))) tab = 0;
        // Static, so a newly built page opens on the same tab.
        s_tab = tab;
        // Selected without raising Changed, which would call ShowTab again.
        _tabs.Select(tab, false);
        for (var i = 0; i < _tabPages.Length; i++)
            _tabPages[i].Visibility = i == tab ? Visibility.Visible : Visibility.Collapsed;
        // The preset summary is read again each time the rules tab opens.
        if (tab == 1) ShowPreset();
        // Only a tab change made through the segments scrolls back to the top.
        if (scroll) Scroller.ScrollToTop();
    }

    /// <summary>Names the scaling preset in use and counts the wizard's answers that differ from
    /// the recommended setup.</summary>
    private void ShowPreset()
    {
        var pages = CoopPresets.Pages();
        // The scaling page is the one whose choices set party_boss_hp.
        var scaling = pages.First(p => p.Choices.Any(c => c.Values.Any(v => v.Item1 == "party_boss_hp")));
        // Match gives the index of the scaling choice the raw settings fit; any negative result
        // names the preset Custom.
        var match = CoopPresets.Match(scaling, RawIni);
        var name = match >= 0 ? scaling.Choices[match].Name : Localization.T("Custom");
        // Every page is matched once with the raw settings and once with a lookup that returns
        // null for every key; each page where the two differ counts, for example 2 of 5.
        var differ = pages.Count(p => CoopPresets.Match(p, RawIni) != CoopPresets.Match(p, _ => null));
        SetHint(_presetHint!, differ == 0
            ? Localization.F($"Scaling: {name}. Everything as recommended.")
            : Localization.F($"Scaling: {name}. {differ} of {pages.Length} answers differ from the recommended setup."));

        // A static local function: it captures nothing and converts to the lookup delegate
        // CoopPresets takes.
        static string RawIni(string key) => Ini.Raw(key);
    }

    private void BackToRecommended()
    {
        if (!Prompt.Confirm(Localization.T("Back to recommended"),
                Localization.T("Set the setup wizard's rules (guest health, scaling, rot on death, level sync, boss drops, travel votes) back to the recommended values?"),
                Localization.T("Reset")))
            return;
        // Each value the presets set is written through Ini.Set; then the settings are saved and
        // the main window's pages reloaded, when a main window exists.
        CoopPresets.ApplyRecommended((key, value) => Ini.Set(key, value));
        Ws.SaveSoon();
        MainWindow.Instance?.ReloadPages();
    }

    private void IniNumbers(Panel into, params (string Key, string Title, int Value)[] rows)
    {
        // Each number is a 120-wide text row; the default is passed as text to the row and is the
        // value Ini.Get returns when nothing is stored.
        foreach (var (key, title, value) in rows)
        {
            TextRow((SymbolRegular)0xF6AA, title, PartyInfo(key), value.ToString(),
                () => Ini.Get(key, value.ToString()), v => Ini.Set(key, v), into, 120);
        }
    }

    /// <summary>Copies saves from another install, a folder or a file into this profile's
    /// single-player or party saves, or both. The Play page runs it too.</summary>
    internal static void ImportSaves()
    {
        var title = Localization.T("Import saves");
        // The game holds the saves open while it runs, so nothing is copied then.
        if (Ws.Game.Running)
        {
            Prompt.Tell(title, Localization.T("Close the game first: it has the saves open."));
            return;
        }
        string? from = null;
        // Only the first known install is offered.
        var known = SaveImport.Known(S).FirstOrDefault();
        if (known is not null)
        {
            // Three buttons, counted from 0: Cancel, Choose others, Import these.
            var pick = Prompt.Choose(title,
                Localization.F($"Bloodborne saves found ({known.From}), last saved {known.Saved:d MMM yyyy, HH:mm}:\n{known.Dir}"),
                Localization.T("Cancel"), Localization.T("Choose others…"), Localization.T("Import these"));
            // Zero (Cancel) or less ends the import; 1 leaves from null so the choice below runs.
            if (pick <= 0) return;
            if (pick == 2) from = known.Dir;
        }
        if (from is null)
        {
            // 1 picks a folder, 2 a file or zip; anything else ends the import.
            var kind = Prompt.Choose(title,
                Localization.T("Choose the folder with your saves (another port's whole folder is fine), or a save file: ")
                + Localization.T("a .zip of the save, or one of its files (userdata0000)."),
                Localization.T("Cancel"), Localization.T("A folder…"), Localization.T("A file or .zip…"));
            if (kind <= 0) return;
            string? folder;
            if (kind == 1)
            {
                // A null folder ends the import at the check below.
                folder = PickFolder(Localization.T("The folder with your saves (another port's whole folder is fine)"), "");
            }
            else
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = Localization.T("A save file: a .zip of the save, or one of its files (userdata0000)"),
                    Filter = Localization.T("Bloodborne saves (*.zip;userdata*)|*.zip;userdata*|All files|*.*"),
                };
                try
                {
                    // A picked file is turned into the folder it belongs to; an error from the
                    // dialog or from that step is shown and ends the import.
                    folder = dialog.ShowDialog() == true ? SaveImport.FolderOfFile(dialog.FileName) : null;
                }
                catch (Exception e)
                {
                    Prompt.Tell(title, Localization.T("Could not open that file: ") + e.Message);
                    return;
                }
            }
            if (folder is null) return;
            // The first save folder found under the chosen one is the one imported.
            var found = SaveImport.Find(folder, Localization.T("chosen folder"), 7).FirstOrDefault();
            if (found is null)
            {
                // With no readable save, an encrypted console copy gets its own explanation
                // instead of the generic one.
                Prompt.Tell(title, SaveImport.HasEncryptedPs4Save(folder, 7)
                    ? Localization.T("That is a PS4 save as the console copies it to USB: it is encrypted with that PS4's own keys, ")
                      + Localization.T("which only the console has, so no PC program can open it.\n\n")
                      + Localization.T("Export it decrypted instead: on a jailbroken PS4 with Apollo Save Tool (Copy save game → decrypted, to USB), ")
                      + Localization.T("or with Save Wizard for PS4. Then import that folder here.")
                    : Localization.T("No Bloodborne saves in that folder or the folders under it (a SPRJ0005 folder with userdata files)."));
                return;
            }
            from = found.Dir;
        }
        var where = Prompt.Choose(title, Localization.T("Where should these saves go?"),
            Localization.T("Cancel"), Localization.T("Single player"), Localization.T("Multiplayer"), Localization.T("Both"));
        if (where <= 0) return;
        // 1 means single player, 2 party, and any other positive choice both.
        var destination = where switch
        {
            1 => SaveImport.Where.Single,
            2 => SaveImport.Where.Party,
            _ => SaveImport.Where.Both,
        };
        // One folder per kind chosen: single player, party, or both; the unused slot is null and
        // dropped.
        var targets = new[]
        {
            destination != SaveImport.Where.Party ? SaveImport.Target(S) : null,
            destination != SaveImport.Where.Single ? SaveImport.PartyTarget(S) : null,
        }.Where(f => f is not null).Select(f => f!).ToList();
        // Copying a profile's saves onto themselves is refused: the source is compared with each
        // target as a full path, ignoring case.
        if (targets.Any(f => string.Equals(Path.GetFullPath(from), Path.GetFullPath(f), StringComparison.OrdinalIgnoreCase)))
        {
            Prompt.Tell(title, Localization.T("Those are already this profile's saves."));
            return;
        }
        // The backup line is added only when some target already holds saves that would be
        // replaced.
        var backup = targets.Any(SaveImport.HasSaves)
            ? Localization.T("\n\nWhat is replaced is backed up first (single player: Save backups › Restore…; multiplayer: the save_backups folder).")
            : "";
        var kindText = where switch
        {
            2 => Localization.T("multiplayer"),
            1 => Localization.T("single-player"),
            _ => Localization.T("single-player and multiplayer"),
        };
        // A last confirmation naming the source, the profile and the kind of saves.
        if (!Prompt.Confirm(title,
                Localization.F($"Copy the saves from\n{from}\ninto{PlayerProfiles.Current(S)}'s {kindText} saves?{backup}"),
                Localization.T("Import")))
            return;
        try
        {
            // Any exception from the copy is logged and shown, and the success message does not
            // appear.
            SaveImport.Import(S, from, destination);
            Ws.Log(Localization.F($"Saves imported from {from}."), LogLevel.Good);
            Prompt.Tell(Localization.T("Saves imported"), Localization.T("Start the game and choose Continue or Load Game."));
        }
        catch (Exception e)
        {
            Ws.Log(Localization.T("Could not import the saves: ") + e.Message, LogLevel.Bad);
            Prompt.Tell(title, Localization.T("Could not import: ") + e.Message);
        }
    }

    /// <summary>Copies a party character into the same single-player slot, after asking.</summary>
    private async Task CopyPartyToOffline()
    {
        var title = Localization.T("Copy party character to offline");
        try
        {
            // The tool's "list" output is read as JSON; the default deserializer matches names
            // case-sensitively, so the record's lowercase names are the keys it fills, and a JSON
            // null gives an empty array.
            var characters = JsonSerializer.Deserialize<OfflineCharacter[]>(
                await SeamlessSession.OfflineTool(S, "list", [])) ?? [];
            if (characters.Length == 0)
            {
                Prompt.Tell(title, Localization.T("There is no party character yet."));
                return;
            }
            // Slots count from 0 in the data and from 1 on screen: slot 0 at level 45 reads "1:
            // <name> (45)".
            var pick = Prompt.Choose(title, Localization.T("Which character?"),
                characters.Select(c => $"{c.slot + 1}: {c.name} ({c.level})").ToArray());
            // A negative pick means no choice was made.
            if (pick < 0) return;
            var character = characters[pick];
            // The replace line appears only when the tool names a character already in that slot.
            var replaces = character.replaces is null
                ? ""
                : Localization.F($"\n\nIt replaces {character.replaces} in single-player slot {character.slot + 1}.");
            if (!Prompt.Confirm(title,
                    Localization.F($"Copy {character.name} (level {character.level}) to single-player slot {character.slot + 1}? Party-only state is cleaned out of the copy and your party save is not changed.{replaces}\n\nYour single-player saves are copied to user\\save_backups first."),
                    Localization.T("Copy")))
                return;
            // The copy runs with the slot as its only argument, and the tool's own output is shown
            // as the result.
            Prompt.Tell(title, await SeamlessSession.OfflineTool(S, "copy", [character.slot.ToString()]));
        }
        catch (Exception e)
        {
            // Any failure, from either tool call or from the JSON, is shown as its message.
            Prompt.Tell(title, e.Message);
        }
    }

    private async Task SaveAction(string action)
    {
        try
        {
            // The tool's output is shown as it is; a failure shows its message instead.
            Prompt.Tell(Localization.T("Party saves"), await SeamlessSession.SaveTool(S, action, []));
        }
        catch (Exception e)
        {
            Prompt.Tell(Localization.T("Party saves"), e.Message);
        }
    }
}
