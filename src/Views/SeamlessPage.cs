/*
 * Builds the co-op page and runs the Nightwatch VPN from it. The constructor lays out four tabs,
 * registering each section with a predicate on party_mode so ShowMode can show the panes that fit;
 * rows read and write S or the game's settings through Ini and save through Ws.SaveSoon. A
 * one-second timer, started on Loaded and stopped on Unloaded, redraws the lobby and party lists,
 * and every fifth tick it re-reads the adapters and the public address. VPN work goes through
 * ToggleVpn, the installers and WatchVpn, kept apart by _vpn.Busy and _vpnSetup and shown in every
 * VPN bar by UpdateVpn. _vpnWanted records whether the player wants the tunnel, which the idle
 * logic follows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using PasswordBox = Wpf.Ui.Controls.PasswordBox;
using Path = System.IO.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

/// <summary>
/// The co-op page: hosting and joining a party, the Nightwatch VPN and its lobby, parties found on
/// local networks, the connection check, the party's rules and the party save tools.
/// </summary>
public sealed partial class SeamlessPage : LauncherPage
{
    /// <summary>
    /// Frozen brushes for the status dot: green-toned for a tunnel that is up, red-toned for one
    /// that is down.
    /// </summary>
    private static readonly SolidColorBrush VpnUpDot = FrozenBrush(0x4C, 0xAF, 0x50);
    private static readonly SolidColorBrush VpnDownDot = FrozenBrush(0xE5, 0x39, 0x35);

    /// <summary>One set of Nightwatch VPN controls and the elements that show and hide with it;
    /// <c>UpdateVpn</c> brings every set up to date.</summary>
    private sealed record VpnUi(Ellipse Dot, TextBlock Status, TextBlock Note, ProgressRing Ring, Button Button, Button Uninstall, UIElement[] Shown);

    /// <summary>
    /// Milliseconds after the listener starts during which an empty party list reads "Looking for
    /// parties…".
    /// </summary>
    private const int ListenGraceMs = 4000;
    /// <summary>
    /// Static, so the last tab is kept across page instances.
    /// </summary>
    private static int s_tab;
    /// <summary>
    /// One-second tick that drives the list redraws and, every fifth tick, the adapter and
    /// public-address reads.
    /// </summary>
    private readonly DispatcherTimer _timer;
    private readonly Segmented _tabs;
    /// <summary>
    /// Four pages, in the same order as the segments of _tabs; index 1 holds the host's rules.
    /// </summary>
    private readonly PageTab[] _tabPages;
    /// <summary>
    /// Every VPN bar on the page; UpdateVpn walks this list.
    /// </summary>
    private readonly List<VpnUi> _vpnUis = [];

    /// <summary>
    /// Set from a pool thread by RefreshRowManifest and read on the UI thread; null until a fetch
    /// succeeds.
    /// </summary>
    private ModManifest? _rowManifest;
    /// <summary>
    /// TickCount64 when the last fetch began; 0 before any.
    /// </summary>
    private long _rowManifestAt;
    /// <summary>
    /// True while a world build runs; a second build request returns early.
    /// </summary>
    private bool _worldBuilding;
    /// <summary>
    /// Each panel with the mode predicate ShowMode applies to it.
    /// </summary>
    private readonly List<(UIElement Panel, Func<string, bool> When)> _byMode;
    private readonly Button _internetButton;
    private readonly Button _lanButton;
    private readonly Button _onlineCodeButton;
    /// <summary>
    /// Empty unless UpdateOnlineCode could build a code.
    /// </summary>
    private string _onlineCode = "";
    private readonly Segmented _hostMode;
    private readonly StackPanel _privateCodes;
    private readonly TextBlock _inviteHint;
    /// <summary>
    /// Empty when unavailable; UpdateInvite disables the copy button then.
    /// </summary>
    private string _internetCode = "";
    private string _lanCode = "";
    /// <summary>
    /// Null while the public address is unknown or the last lookup failed.
    /// </summary>
    private string? _publicIp;
    /// <summary>
    /// Override and STUN server of the last lookup, joined by "|"; a different value forces a new
    /// lookup.
    /// </summary>
    private string _publicKey = "";
    /// <summary>
    /// When the last lookup ended; together with _publicIp it sets the five-minute or thirty-second
    /// wait.
    /// </summary>
    private DateTime _publicAt;
    /// <summary>
    /// True while a lookup runs.
    /// </summary>
    private bool _publicLooking;
    private readonly ComboBox _vpnPick;
    private readonly FrameworkElement _vpnPickRow;
    private readonly Border _hostVpnBar;
    /// <summary>
    /// True while UpdateRoute refills the VPN picker, so the picker's handler does not store that
    /// as the player's choice.
    /// </summary>
    private bool _syncingVpn;
    private readonly TextBox _searchBox;
    /// <summary>
    /// Replaced as a whole by each read, never changed in place; the route, the codes, the lobby
    /// source and the VPN state all read it.
    /// </summary>
    private IReadOnlyList<NetAdapter> _adapters = [];
    private Route _route = Route.None;
    /// <summary>
    /// Keeps RefreshRoute to one read at a time.
    /// </summary>
    private bool _adaptersBusy;
    /// <summary>
    /// Timer ticks, counted to run the slower refreshes every fifth tick.
    /// </summary>
    private int _ticks;
    private TextBlock? _presetHint;
    private readonly TextBlock _gameModeHint;
    /// <summary>
    /// Counts ShowGameMode calls so only the latest one writes the hint.
    /// </summary>
    private int _gameModeReads;
    /// <summary>
    /// True while ChangeHostMode works; further host-type presses and the VPN buttons are held off
    /// meanwhile.
    /// </summary>
    private bool _changingHost;
    /// <summary>
    /// Null in normal use; true or false pins the host type for a preview, which also skips the
    /// check, the default host type and the VPN offer.
    /// </summary>
    private readonly bool? _previewPublic;
    /// <summary>
    /// The party-mode row; StartHosting handles it as either a Segmented or a ComboBox.
    /// </summary>
    private readonly FrameworkElement _mode;
    private PasswordBox? _joinPassword;
    private PasswordBox? _hostPassword;
    private ComboBox? _hostSize;
    /// <summary>
    /// The parties heard so far; StartListener replaces it with each new listener.
    /// </summary>
    private PartyDiscovery.Book? _book;
    private PartyDiscovery.Listener? _listener;
    private VpnLobby.Poller? _lobby;
    /// <summary>
    /// volatile because it is read through LobbySource, the callback the poller is given.
    /// </summary>
    private volatile bool _lobbyOn;
    private TextBox? _codeBox;
    private StackPanel? _partyList;
    private TextBlock? _partiesHint;
    /// <summary>
    /// "\0" never equals a built signature, so it marks the party list as due for a redraw.
    /// </summary>
    private string _partySignature = "\0";
    /// <summary>
    /// A built lobby signature always contains "|", so this empty start value never matches it
    /// either.
    /// </summary>
    private string _lobbySignature = "";
    /// <summary>
    /// A message about the last join attempt, shown in the parties hint.
    /// </summary>
    private string _joinNote = "";
    /// <summary>
    /// When the current listener started, on PartyDiscovery's clock.
    /// </summary>
    private long _listenSinceMs;
    private readonly TextBlock _lobbyHint;
    private readonly StackPanel _lobbyList;
    private readonly ScrollViewer _lobbyScroll;
    private readonly TextBlock _lobbyCount;
    private readonly StackPanel _worldBuild;
    private readonly TextBlock _worldBuildText;
    private readonly ProgressBar _worldBuildBar;
    private readonly VpnConnection _vpn;
    /// <summary>
    /// True while an installer or uninstaller runs; the VPN buttons and ToggleVpn wait.
    /// </summary>
    private bool _vpnSetup;
    /// <summary>
    /// Static: whether the player asked for the tunnel, shared by every page instance and read by
    /// the idle check; only ToggleVpn calls made by the player change it.
    /// </summary>
    private static bool _vpnWanted;
    /// <summary>
    /// The last VPN message; when empty, the bars show the phase instead.
    /// </summary>
    private string _vpnNote = "";
    private Border? _checkBanner;
    private StackPanel? _checkLines;
    private Button? _checkFix;
    private readonly StackPanel _checkPanel;
    private readonly StackPanel _hostChecks;
    private readonly StackPanel _joinChecks;
    /// <summary>
    /// The problems of the latest check, read by FixProblems.
    /// </summary>
    private List<CheckProblem> _problems = [];
    /// <summary>
    /// The facts behind those problems; the next free port comes from here.
    /// </summary>
    private CheckFacts? _checkFacts;
    /// <summary>
    /// Run counter for RunCheck.
    /// </summary>
    private int _checkRun;

    /// <summary>
    /// The normal page, with no preview.
    /// </summary>
    public SeamlessPage() : this(null)
    {
    }

    /// <summary>Builds the page, one tab each: the party (the mode, the host's and the guest's
    /// panes with their VPN bar and connection check), the host's rules, the player's own
    /// settings and the party saves. <paramref name="previewPublic"/> pins the host type, to
    /// preview the public or the private hosting panes.</summary>
    public SeamlessPage(bool? previewPublic)
        : base(Localization.T("Co-op"), Localization.T("Host or join a party, and set its rules."))
    {
        _previewPublic = previewPublic;
        _byMode = [];
        _vpn = new VpnConnection();

        // Each tab's Open shows its page without scrolling; i is the Select lambda's parameter, so
        // each PageTab captures its own index.
        _tabPages = Enumerable.Range(0, 4).Select(i => new PageTab { Open = () => ShowTab(i, false) }).ToArray();
        _tabs = new Segmented(new Choice[]
        {
            new(Localization.T("Party"), "party"), new(Localization.T("Host rules"), "rules"),
            new(Localization.T("Your settings"), "own"), new(Localization.T("Saves"), "saves"),
        }) { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
        // A tab the player picks scrolls the page to the top.
        _tabs.Changed += i => ShowTab(i, true);
        Body.Children.Add(_tabs);
        foreach (var tab in _tabPages) Body.Children.Add(tab);

        // ---- Tab 0: the mode, then the host's or the guest's pane. ----
        Target = _tabPages[0];
        // The co-op section shows in every mode.
        var party = Section(Localization.T("Co-op"), _ => true);
        // A mode change first sets the default host type, so a first switch to Host lands on the
        // public type before the panes are drawn and checked.
        _mode = ComboRow((SymbolRegular)0xF5A9, Localization.T("Party mode"),
            Localization.T("Off plays alone. Host opens your world to a party; Join goes into another hunter's world."),
            [new(Localization.T("Off"), ""), new(Localization.T("Host"), "host"), new(Localization.T("Join"), "join")],
            () => S.Str("party_mode"), v => S.Set("party_mode", v), party,
            changed: () => { DefaultHostType(); ShowMode(); RunCheck(); }, buttons: true);
        // Its hint line is filled in by ShowGameMode.
        Add(Card((SymbolRegular)0xF5A9, Localization.T("Mods"), null,
            SmallButton(Localization.T("Workshop"), SymbolRegular.AppFolder24, (_, _) => OpenModsPage()), out _gameModeHint), party);
        // The name row shows only while in a party.
        TextRow((SymbolRegular)0xF5A9, Localization.T("Your name"),
            Localization.T("What the other hunters see: 1–16 letters, numbers, underscores or hyphens."), "Hunter",
            () => S.Str("party_name"), v => S.Set("party_name", v), Rows(InParty, party));

        var host = Section(Localization.T("Host"), Hosting);
        _hostChecks = new StackPanel();
        host.Children.Add(_hostChecks);
        // Index 0 stores "1" (public) and index 1 stores "0"; every Select call on _hostMode
        // relies on this order.
        Choice[] types = [new(Localization.T("Nightwatch Online"), "1"), new(Localization.T("UPnP/VPN/LAN"), "0")];
        _hostMode = new Segmented(types);
        // Set without raising Changed, so building the page does not run ChangeHostMode.
        _hostMode.Select(IsPublic ? 0 : 1, notify: false);
        _hostMode.Changed += i => ChangeHostMode(types[i].Value);
        var hostType = Add(Card((SymbolRegular)0xF45B, Localization.T("Party type"),
            Localization.T("Nightwatch Online: players on the Nightwatch VPN find your party in its lobby. UPnP/VPN/LAN: friends join with your invite code."),
            _hostMode, out _, wide: true), host);
        // Without the Nightwatch VPN there is nothing to choose, except in a preview.
        if (NightwatchVpn.Shipped is null && _previewPublic is null) hostType.Visibility = Visibility.Collapsed;
        // UpdateVpn collapses this bar while hosting privately.
        _hostVpnBar = VpnBar();
        host.Children.Add(_hostVpnBar);
        // The password box and the size row are kept in fields for SyncSharedRows.
        _hostPassword = PasswordRow(host, () => S.PartyPassword, v => S.PartyPassword = v,
            Localization.T("Every guest types the same password. Empty: anyone who sees your party can join."), Localization.T("Party password"));
        _hostSize = PartySizeRow(host, Localization.T("Players in the party, you included."));
        // The listing switch reads party_discovery, "1" by default.
        var listed = new ToggleSwitch { IsChecked = Ini.Get("party_discovery", "1") == "1", VerticalAlignment = VerticalAlignment.Center };
        listed.Click += (_, _) =>
        {
            // CoopHostMode ties the lobby listing and the open party to this switch.
            ApplyHostMode(IsPublic, listed.IsChecked == true);
            Ws.SaveSoon();
            UpdateInvite();
        };
        // Copies whatever UpdateOnlineCode built last, read at the time of the click.
        _onlineCodeButton = SmallButton(Localization.T("Copy online code"), SymbolRegular.Copy24, (_, _) => Copy(_onlineCode));
        _onlineCodeButton.Margin = new Thickness(0, 0, 12, 0);
        Add(Card((SymbolRegular)0xF45B, Localization.T("Show my party in the lobby browser"),
            Localization.T("Off: your party is not listed, and players join with your code."), Row(_onlineCodeButton, listed), out _), host);
        _privateCodes = new StackPanel();
        host.Children.Add(_privateCodes);
        // Each copy button copies its field's value at the time of the click.
        _internetButton = SmallButton(Localization.T("Copy internet code"), SymbolRegular.Copy24, (_, _) => Copy(_internetCode));
        _lanButton = SmallButton(Localization.T("Copy LAN code"), SymbolRegular.Copy24, (_, _) => Copy(_lanCode));
        Add(Card((SymbolRegular)0xF5A9, Localization.T("Invite codes"),
            Localization.T("The internet code for friends elsewhere, the LAN code for friends on your network or VPN."),
            Row(_internetButton, _lanButton), out _inviteHint), _privateCodes);

        // The advanced section folds away the VPN picker, port, public address, STUN and UPnP
        // rows.
        var advanced = Fold(Localization.T("Advanced"), Hosting);
        _vpnPick = new ComboBox { Width = 280, VerticalAlignment = VerticalAlignment.Center };
        _vpnPick.SelectionChanged += (_, _) =>
        {
            // The label is stored as the preference UpdateRoute matches; its own refills are skipped.
            if (_syncingVpn || _vpnPick.SelectedItem is not string label) return;
            Ini.Set("party_vpn", label);
            Ws.SaveSoon();
            UpdateRoute();
            RunCheck();
        };
        _vpnPickRow = Add(Card((SymbolRegular)0xF45B, Localization.T("VPN your friends are in"),
            Localization.T("Several VPNs are up; the party uses this one."), _vpnPick, out _), advanced);
        // 9307 is also the port the code falls back to whenever this setting is unusable.
        TextRow((SymbolRegular)0xF6AA, Localization.T("Party port"), Localization.T("After a change, friends need your new code."), "9307",
            () => S.Str("party_port"), v => S.Set("party_port", v), advanced, 120);
        TextRow((SymbolRegular)0xF45B, Localization.T("Public address"),
            Localization.T("Empty: looked up. Set it when friends reach you at another address, such as a forwarded port."), "",
            () => S.Str("party_public_addr"), v => S.Set("party_public_addr", v), advanced);
        TextRow((SymbolRegular)0xF45B, Localization.T("STUN server"), Localization.T("Looks up your public address; off skips the lookup."), "",
            () => S.Str("party_stun"), v => S.Set("party_stun", v), advanced);
        // UPnP reads through SeamlessSettings.Flag and stores into S.
        ToggleRow((SymbolRegular)0xF45B, Localization.T("UPnP"), Localization.T("Asks your router to open the party port."),
            () => SeamlessSettings.Flag(S, "party_upnp"), v => S.Set("party_upnp", v), advanced);

        // The check panel moves between the host's and the guest's pane (ShowMode).
        _checkBanner = CheckBanner();
        // The check panel starts with the banner and the diagnostic card; ShowMode places it in
        // the pane the mode shows.
        _checkPanel = new StackPanel { Children = { _checkBanner } };
        Add(Card((SymbolRegular)0xF8C1, Localization.T("Network diagnostic"),
            Localization.T("Checks the connection and writes a report without names or addresses, to share when asking for help."),
            SmallButton(Localization.T("Run"), (SymbolRegular)0xF8C1, (_, _) => CheckConnection()), out _), _checkPanel);

        var join = Section(Localization.T("Join"), Joining);
        _joinChecks = new StackPanel();
        join.Children.Add(_joinChecks);
        // The world build's status and bar, hidden until UseWorldAndJoin reports a step.
        _worldBuildText = Text("", "Faint");
        // Maximum 1 matches the fraction ShowWorldBuild clamps into 0..1.
        _worldBuildBar = new ProgressBar { Maximum = 1, Height = 4, Margin = new Thickness(0, 6, 0, 0) };
        _worldBuild = new StackPanel
        {
            Margin = new Thickness(14, 8, 14, 4),
            Visibility = Visibility.Collapsed,
            Children = { _worldBuildText, _worldBuildBar },
        };
        join.Children.Add(_worldBuild);
        // A second VPN bar, in the join pane; UpdateVpn keeps both bars in step.
        join.Children.Add(VpnBar());
        _searchBox = new TextBox { PlaceholderText = Localization.T("Search by name"), PlaceholderEnabled = true, Width = 220, Margin = new Thickness(0, 0, 12, 0) };
        // Typing redraws both lists; each signature includes the search text, so the redraw is not
        // skipped.
        _searchBox.TextChanged += (_, _) => { RefreshLobby(); RefreshParties(); };
        // Refresh forgets every row and looks again from scratch.
        var filters = WrapRow(_searchBox,
            LobbyFilter(Localization.T("Hide full"), "lobby_hide_full"),
            LobbyFilter(Localization.T("Hide other versions"), "lobby_hide_wrong_build"),
            LobbyFilter(Localization.T("Only without a password"), "lobby_no_password"),
            SmallButton(Localization.T("Refresh"), SymbolRegular.ArrowClockwise24, (_, _) => RefreshLists()));
        filters.Margin = new Thickness(14, 8, 14, 4);
        _lobbyCount = Text("", "Faint");
        _lobbyHint = Text("", "Faint");
        _lobbyHint.TextWrapping = TextWrapping.Wrap;
        _lobbyList = new StackPanel();
        // The lobby list scrolls inside a box at most 420 high.
        _lobbyScroll = new ScrollViewer { MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _lobbyList };
        foreach (var element in new UIElement[] { filters, _lobbyCount, _lobbyHint, _lobbyScroll }) join.Children.Add(element);

        var nearby = Section(Localization.T("Parties on your networks"), Joining);
        _partiesHint = Text("", "Faint");
        _partiesHint.TextWrapping = TextWrapping.Wrap;
        _partyList = new StackPanel();
        nearby.Children.Add(_partiesHint);
        nearby.Children.Add(_partyList);

        var byCode = Section(Localization.T("Join by code or address"), Joining);
        // The code lives in party_code; JoinParty puts a found party's address in this box.
        _codeBox = TextRow((SymbolRegular)0xF4E5, Localization.T("Host's code or address"),
            Localization.T("The invite code the host sent, or an address such as 192.168.1.20:9307."), "BBP3-…",
            () => S.Str("party_code"), v => S.Set("party_code", v), byCode);
        // The password is kept per host code, so it follows whatever code party_code holds.
        _joinPassword = PasswordRow(byCode, () => S.JoinPassword(S.Str("party_code")),
            v => S.SetJoinPassword(S.Str("party_code"), v), Localization.T("Remembered for this host."), Localization.T("Host's password"));
        var go = SmallButton(Localization.T("Join"), (SymbolRegular)0xF4E5, async (_, _) => await StartJoin(), ControlAppearance.Primary);
        go.HorizontalAlignment = HorizontalAlignment.Right;
        go.Margin = new Thickness(14, 8, 14, 10);
        byCode.Children.Add(go);

        // ---- Tab 1: the host's rules, starting with the setup wizard's. ----
        Target = _tabPages[1];
        var presets = Section(Localization.T("Presets"), Hosting);
        // The hint under the wizard card is filled in by ShowPreset.
        Add(Card((SymbolRegular)0xF5A9, Localization.T("Setup wizard"), null,
            Row(SmallButton(Localization.T("Setup wizard"), SymbolRegular.WandSparkles24, (_, _) => CoopWizard.Open()),
                SmallButton(Localization.T("Back to recommended"), SymbolRegular.ArrowReset24, (_, _) => BackToRecommended())),
            out _presetHint), presets);
        // Percentages with their defaults, which IniNumbers also uses when nothing is stored.
        IniNumbers(presets,
            ("party_boss_hp", Localization.T("Boss health (%)"), 150),
            ("party_boss_damage", Localization.T("Boss damage (%)"), 10),
            ("party_boss_poise", Localization.T("Boss poise (%)"), 0),
            ("party_enemy_hp", Localization.T("Enemy health (%)"), 50),
            ("party_enemy_damage", Localization.T("Enemy damage (%)"), 0),
            ("party_enemy_poise", Localization.T("Enemy poise (%)"), 0));
        IniToggles(presets,
            ("party_phantom_hp", Localization.T("Guest health cut"), false),
            ("party_level_sync", Localization.T("Level sync"), true),
            ("party_boss_drops", Localization.T("Boss drops for guests"), true),
            ("party_travel_vote", Localization.T("Travel by vote"), false));
        // IniToggles returns the switches in row order; [0] takes the single one so its sub-rows
        // can hang under it.
        var rot = IniToggles(presets, ("party_rot", Localization.T("Rot on death"), false))[0];
        IniToggles(Under(rot, presets),
            ("party_rot_cleanse_boss", Localization.T("A boss's death cleanses rot"), true),
            ("party_rot_cleanse_killer", Localization.T("Killing your killer cleanses rot"), true),
            ("party_rot_cleanse_echoes", Localization.T("Retrieved echoes cleanse rot"), true),
            ("party_rot_extra", Localization.T("Stamina rot"), false));

        var rules = Section(Localization.T("Host rules"), Hosting);
        // Gather the party, with guest gathering nested under it and shown only while it is on.
        var gather = IniToggles(rules, ("party_gather", Localization.T("Gather the party"), true))[0];
        IniToggles(Under(gather, rules), ("party_guest_gather", Localization.T("Guests gather too"), true));
        IniToggles(rules,
            ("party_layer_travel", Localization.T("Dungeon lamps take the party"), true),
            ("party_open_world", Localization.T("Remove multiplayer barriers"), true),
            ("party_open_any_level", Localization.T("Any level joins an open game"), false),
            ("party_skip_prologue", Localization.T("Skip the prologue"), false),
            ("party_guest_respawn", Localization.T("Guest respawn"), true),
            ("party_guest_revive_inplace", Localization.T("Guests get up in place"), true),
            ("party_guest_refill", Localization.T("Refill guest supplies"), true),
            ("party_chalice_rejoin", Localization.T("Stay in Chalice Dungeons"), true),
            ("party_kill_record", Localization.T("Party kills stay dead"), true),
            ("party_boss_share", Localization.T("Bosses turn on every hunter"), true),
            ("party_any_kidnap", Localization.T("Snatchers take the whole party"), true),
            ("party_npc_mirror", Localization.T("Gone NPCs are gone for guests"), true),
            ("party_npc_fights", Localization.T("Hostile NPCs for everyone"), true),
            ("party_covenant_per_player", Localization.T("Own covenant quests"), true),
            ("party_story_mirror", Localization.T("Cutscenes for every player"), true));
        var lamps = IniToggles(rules, ("party_share_lamps", Localization.T("Shared lamps"), true))[0];
        IniToggles(Under(lamps, rules), ("party_guests_bring_lamps", Localization.T("Guests bring their lamps"), true));
        var fire = IniToggles(rules, ("party_friendly_fire", Localization.T("Friendly fire"), false))[0];
        IniToggles(Under(fire, rules), ("party_pvp_full_hp", Localization.T("Full health in PvP"), true));

        // ---- Tab 2: what each player sets for their own game. ----
        Target = _tabPages[2];
        // Game-start settings, shown in either party mode.
        var start = Section(Localization.T("Game start"), InParty);
        StartupRows(start);
        // The switches SeamlessSettings lists are stored in S and read through
        // SeamlessSettings.Flag.
        foreach (var (key, _, label) in SeamlessSettings.Switches)
            ToggleRow((SymbolRegular)0xF606, label, PartyInfo(key), () => SeamlessSettings.Flag(S, key), v => S.Set(key, v), start);
        IniToggles(start,
            ("party_grant_bells", Localization.T("Grant co-op bells"), true),
            ("party_story", Localization.T("Shared story and endings"), true));
        var progress = IniToggles(start, ("party_progress", Localization.T("Shared progression"), true))[0];
        IniToggles(Under(progress, start), ("party_progress_npc", Localization.T("Shared NPC quest choices"), true));

        var own = Section(Localization.T("In the game"), InParty);
        IniToggles(own,
            ("party_hud", Localization.T("Party HUD"), true),
            ("party_name_tags", Localization.T("Name plates"), true),
            ("party_through_walls", Localization.T("Companions on the map"), true),
            ("party_glow_off", Localization.T("No phantom glow"), true),
            ("party_pings", Localization.T("Pings"), true),
            ("party_map_marks", Localization.T("Shared map marks"), true),
            ("party_look_sync", Localization.T("Live appearance"), true),
            ("party_hide_bad_names", Localization.T("Hide hateful names"), true),
            ("party_conn_warnings", Localization.T("Connection warnings"), true),
            ("party_splitscreen", Localization.T("Splitscreen"), false));
        ComboRow((SymbolRegular)0xF5A9, Localization.T("Above companions"), PartyInfo("party_overhead"),
            [
                new(Localization.T("Nothing"), "off"), new(Localization.T("Name"), "name"),
                new(Localization.T("Name and level"), "level"), new(Localization.T("Name and health"), "health"),
                new(Localization.T("Name and deaths"), "deaths"), new(Localization.T("Name and ping"), "ping"),
            ],
            () => Ini.Get("party_overhead", "name"), v => Ini.Set("party_overhead", v), own);
        ComboRow((SymbolRegular)0xF5A9, Localization.T("Party messages"), PartyInfo("party_messages"),
            [new(Localization.T("All"), "all"), new(Localization.T("Only errors"), "errors"), new(Localization.T("None"), "none")],
            () => Ini.Get("party_messages", "all"), v => Ini.Set("party_messages", v), own);
        var toasts = IniToggles(own, ("party_toasts", Localization.T("Join, leave and travel notices"), true))[0];
        IniToggles(Under(toasts, own), ("party_item_notices", Localization.T("Shared item notices"), true));
        var chat = IniToggles(own, ("party_chat", Localization.T("Party chat"), true))[0];
        IniToggles(Under(chat, own), ("party_chat_receive", Localization.T("Show the others' lines"), true));
        var talk = IniToggles(own, ("party_npc_talk", Localization.T("Companions' NPC conversations"), true))[0];
        IniNumbers(Under(talk, own), ("party_npc_talk_range", Localization.T("Conversation range"), 20));
        var keys = IniToggles(own, ("party_key_view", Localization.T("Own key items as a guest"), true))[0];
        IniToggles(Under(keys, own), ("party_key_items_summoned", Localization.T("Keys at once as a guest"), true));
        IniToggles(own,
            ("party_give_items", Localization.T("Give items"), true),
            ("party_give_gear", Localization.T("Give weapons and armor"), true),
            ("party_parallel_follow", Localization.T("Load with the host"), true),
            ("party_load_beside", Localization.T("Arrive beside the host"), true),
            ("party_quick_rejoin", Localization.T("Quick rejoin"), true),
            ("party_settled_drop", Localization.T("Smooth arrival"), true),
            ("party_nw_direct", Localization.T("Direct link over the Nightwatch VPN"), false),
            ("party_guest_altar", Localization.T("Ritual Altar as a guest"), true),
            ("party_glyph_list", Localization.T("Party glyph list"), true));
        // The glyph browser row shows only while the community list is on.
        var glyphs = IniToggles(own, ("chalice_glyphdb", Localization.T("Community Chalice glyphs"), true))[0];
        IniToggles(Under(glyphs, own), ("chalice_glyph_browser", Localization.T("Chalice Glyph Browser"), true));

        // ---- Tab 3: the party saves. ----
        Target = _tabPages[3];
        var saves = Section(Localization.T("Party saves"), InParty);
        Add(Card(SymbolRegular.ArrowDownload24, Localization.T("Import saves"),
            Localization.T("From another install, a folder or a file, into this profile's single-player or party saves."),
            SmallButton(Localization.T("Import…"), SymbolRegular.FolderOpen24, (_, _) => ImportSaves()), out _), saves);
        Add(Card(SymbolRegular.Copy24, Localization.T("Copy party character to offline"),
            Localization.T("Into the same single-player slot; your party save is not changed."),
            SmallButton(Localization.T("Copy…"), SymbolRegular.Copy24, async (_, _) => await CopyPartyToOffline()), out _), saves);
        Add(Card(SymbolRegular.CheckmarkCircle24, Localization.T("Check party saves"), null,
            SmallButton(Localization.T("Check"), SymbolRegular.CheckmarkCircle24, async (_, _) => await SaveAction("check")), out _), saves);
        // Later Add calls go to the page body again.
        Target = Body;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // The lists redraw only when what they show changed; the adapters and the public
            // address are read again every fifth tick.
            RefreshLobby();
            RefreshParties();
            // Every fifth one-second tick, i.e. every five seconds.
            if (++_ticks % 5 != 0) return;
            RefreshRoute();
            RefreshPublic();
        };
        // The timer, the listeners and the mods switch are followed only while the page is
        // loaded. StartListener reads IsLoaded, which is already false in Unloaded.
        Loaded += (_, _) =>
        {
            _timer.Start();
            // Mods switches made on the Workshop page update the game-mode hint while this page is
            // loaded.
            ModsPage.SwitchChanged += ShowGameMode;
            // StartListener sees IsLoaded true here and starts listening in join mode.
            StartListener();
            RefreshRoute();
            RunCheck();
        };
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            ModsPage.SwitchChanged -= ShowGameMode;
            // Here IsLoaded is already false, so StartListener stops the poller and the listener.
            StartListener();
        };
        // Runs once at construction so the panes match the stored mode before the page is loaded.
        DefaultHostType();
        ShowMode();
    }

    /// <summary>Says which mods the game runs with: none, Nocturne, a randomized world or the
    /// player's own. A later call wins over an earlier one still reading the mods folder.</summary>
    private async void ShowGameMode()
    {
        // Each call takes a number; a call that finishes after a newer one started drops its text
        // at the check below.
        var read = ++_gameModeReads;
        // While the Workshop is switching mods, the hint shows download progress or nothing, and
        // the folder is not read.
        if (ModsPage.Switching is not null)
        {
            SetHint(_gameModeHint, ModsPage.SwitchDownloads ? ModsPage.DownloadText() : "");
            return;
        }
        var mode = CuratedMods.Mode(S);
        var dir = GameEnvironment.ModsDir(S);
        string text;
        try
        {
            // The folder is read off the UI thread; for "world" with an active randomizer, the
            // text also says whether its build can be listed for joining.
            text = await Task.Run(() => mode switch
            {
                "standard" => Localization.T("No mods"),
                "nocturne" => CuratedMods.Installed(dir, null) is { Kind: InstalledKind.Known, Version: { } version }
                    ? Localization.F($"Nocturne {version}")
                    : Localization.T("Nocturne"),
                "world" when Randomizer.Active(S) is { } active => CuratedMods.WorldHostLabel(dir, active.Folder) is not null
                    ? Localization.F($"Randomized world {active.Code}")
                    : Localization.F($"Randomized world {active.Code} (not shown in the Join list: built on other mods)"),
                "world" => Localization.T("Randomized world"),
                _ => Localization.F($"My mods ({CuratedMods.MyModsCount(S, dir)})"),
            });
        }
        catch (Exception)
        {
            // Any error while reading falls back to the plain "My mods" label.
            text = Localization.T("My mods");
        }
        // A newer call has started since; its text wins.
        if (read != _gameModeReads) return;
        // Set directly when running on the hint's own thread, otherwise queued to it.
        if (_gameModeHint.Dispatcher.CheckAccess()) SetHint(_gameModeHint, text);
        else _gameModeHint.Dispatcher.BeginInvoke(() => SetHint(_gameModeHint, text));
    }

    private static void OpenModsPage()
    {
        // Without a main window or its Workshop navigation item there is nothing to open.
        if (MainWindow.Instance is not { } window
            || window.FindName("WorkshopItem") is not RadioButton shell) return;
        // Checking the Workshop item switches the shell to that page.
        shell.IsChecked = true;
        // Queued at Loaded priority so the frame holds the Workshop page by the time the section
        // is chosen.
        window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (window.FindName("PageFrame") is System.Windows.Controls.Frame frame
                && frame.Content is WorkshopPage workshop)
                workshop.ShowSection("mods");
        });
    }

    public override void OnShown()
    {
        // The game-mode hint is read again each time the page is shown.
        ShowGameMode();
        // Not awaited; it may disconnect or reconnect the VPN in the background.
        VpnIdleCheck(VpnIdleTrigger.CoopShown, true, null);
        // The first time, the wizard opens once the window is idle, and the VPN offer waits for a
        // later visit.
        if (!S.Bool("coop_wizard_done"))
        {
            // Marked done before the wizard opens, so it opens on its own only once.
            S.Set("coop_wizard_done", true);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                (System.Action)CoopWizard.Open);
            return;
        }
        OfferVpnSetup();
    }

    private static WrapPanel WrapRow(params FrameworkElement[] children)
    {
        var row = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children)
        {
            // Two extra units above and below each child, added to its own margin, keep wrapped
            // lines apart.
            child.Margin = new Thickness(child.Margin.Left, child.Margin.Top + 2, child.Margin.Right, child.Margin.Bottom + 2);
            row.Children.Add(child);
        }
        return row;
    }

    private CheckBox LobbyFilter(string label, string key)
    {
        // Each box reads a launcher setting; a click stores it, saves, and redraws both lists.
        var box = new CheckBox { Content = label, IsChecked = S.Bool(key), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        box.Click += (_, _) =>
        {
            S.Set(key, box.IsChecked == true);
            Ws.SaveSoon();
            RefreshLobby();
            RefreshParties();
        };
        return box;
    }

    public void StartHosting()
    {
        // Already hosting: nothing to do.
        if (S.Str("party_mode") == "host") return;
        // Selecting with notify runs the row's setter and change callback as a click would; index
        // 1 is Host.
        if (_mode is Segmented seg) seg.Select(1, notify: true);
        else if (_mode is ComboBox combo) combo.SelectedIndex = 1;
    }

    /// <summary>Whether the host's party is public, on the Nightwatch VPN; a preview pins the
    /// answer.</summary>
    private bool IsPublic =>
        _previewPublic ?? (NightwatchVpn.Shipped is not null && S.Str("party_host_public") != "0");

    private PasswordBox PasswordRow(Panel into, Func<string> get, Action<string> set, string hint, string title)
    {
        // Starts with the stored value.
        var pass = new PasswordBox { Width = 300, Password = get() };
        pass.PlaceholderText = Localization.T("Party password");
        pass.PlaceholderEnabled = true;
        pass.PasswordChanged += (_, _) =>
        {
            // Compared with the stored value, so setting the box from code, as SyncSharedRows
            // does, writes nothing back.
            if (pass.Password != get())
            {
                set(pass.Password);
                Ws.SaveSoon();
            }
        };
        Add(Card((SymbolRegular)0xF59E, title, hint, pass, out _), into);
        return pass;
    }

    /// <summary>
    /// The chosen size is stored in party_max.
    /// </summary>
    private ComboBox PartySizeRow(Panel into, string hint) => (ComboBox)ComboRow((SymbolRegular)0xF5A9,
        Localization.T("Party size"), hint, PartySizes(), PartySize,
        v => S.Set("party_max", v), into);

    /// <summary>The party sizes to choose from; 5 and 6 are experimental.</summary>
    private static Choice[] PartySizes() =>
    [
        new("2", "2"),
        new("3", "3"),
        new("4", "4"),
        new(Localization.T("5 (experimental)"), "5"),
        new(Localization.T("6 (experimental)"), "6"),
    ];

    private static string PartySize()
    {
        var value = S.Str("party_max");
        // Nothing stored reads as 3.
        return value is { Length: > 0 } ? value : "3";
    }

    private static void Copy(string text)
    {
        // A failed clipboard write is reported instead of passing silently.
        if (!ClipboardText.Set(text))
            Prompt.Tell(Localization.T("Party"), Localization.T("Could not copy: another program is using the clipboard. Try again."));
    }

    private static void FixFirewall()
    {
        // Same port rule as elsewhere: 0 or 70000 gives 9307.
        var port = int.TryParse(S.Str("party_port"), out var number) && number is >= 1 and <= 65535
            ? number : 9307;
        // The script is shown in full before anything runs.
        var script = FirewallFix.Script(port);
        var choice = MessageBox.Show(
            Localization.T("These lines add Windows Firewall rules that let friends reach your party and remove rules that block the game. Nothing else is changed:") + "\n\n" + script + "\n\n"
            + Localization.T("Yes: run them now (Windows asks for administrator permission).") + "\n" + Localization.T("No: copy them, then paste them into PowerShell opened as administrator yourself."),
            Localization.T("Fix firewall issues"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // No copies the lines, Yes runs them elevated, and Cancel or closing the box does nothing.
        if (choice == MessageBoxResult.No) Copy(script);
        else if (choice == MessageBoxResult.Yes) FirewallFix.RunElevated(port);
    }

    /// <summary>Runs the bundled network diagnostic with names and addresses redacted, handing it
    /// the session logs that exist.</summary>
    private static void CheckConnection()
    {
        // The batch file runs through the shell, with its own folder as working directory.
        var script = Paths.NetDoctorBat;
        // Only the session logs that exist are passed.
        var logs = new[]
        {
            GameRunner.SessionLog,
            Path.Combine(Path.GetDirectoryName(GameRunner.SessionLog)!, "previous_session.log"),
        }.Where(File.Exists);
        // Names and addresses are redacted; each log path is quoted so paths with spaces stay one
        // argument.
        var arguments = string.Join(' ', new[] { "--redactnames", "--redactips" }
            .Concat(logs.Select(log => '"' + log + '"')));
        // The using disposes the Process object once started; disposing it does not end the
        // diagnostic.
        using var process = Process.Start(new ProcessStartInfo(script, arguments)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(script)!,
        });
    }

    /// <summary>Copies whichever values moved behind the other screen since this one last looked.
    /// The join password is stored per address, so only the current target's password is
    /// mirrored.</summary>
    private void SyncSharedRows()
    {
        // The boxes are set only when they differ, and PasswordRow's handler then writes nothing
        // back.
        foreach (var (pass, value) in new (PasswordBox, string)[]
        {
            (_joinPassword!, S.JoinPassword(S.Str("party_code"))),
            (_hostPassword!, S.PartyPassword),
        })
        {
            if (pass.Password != value) pass.Password = value;
        }
        // The size row follows party_max the same way.
        var index = Choices.IndexOf(PartySizes(), PartySize());
        if (_hostSize!.SelectedIndex != index) _hostSize.SelectedIndex = index;
    }

    /// <summary>Asks for the host's party password; null when cancelled or left blank.</summary>
    private static string? AskPartyPassword(string host, string remembered)
    {
        var password = Prompt.Secret(Localization.T("Join ") + host,
            Localization.T("Type the host's party password."),
            new Prompt.Field(Localization.T("Password"), remembered, Localization.T("Party password"), false, false),
            Localization.T("Join"));
        // Null means the prompt was cancelled.
        if (password is null) return null;
        // Spaces alone count as blank.
        if (password.Trim().Length > 0) return password;
        // A blank entry is refused with a message and treated as cancelled.
        Prompt.Tell(Localization.T("No password"), Localization.T("This party has a password: ask the host for it."));
        return null;
    }

    private async void JoinParty(FoundParty party)
    {
        // A note from an earlier attempt is cleared first.
        _joinNote = "";
        if (Ws.Game.Running)
        {
            // The restart message goes into the parties hint rather than a dialog, and the forced
            // redraw shows it.
            _joinNote = Localization.T("Restart the game to join ") + party.Info.Name + ".";
            _partySignature = "\0";
            RefreshParties();
            return;
        }
        // A party with no password that isn't open joins only by its code.
        if (!party.Info.Password && !party.Info.Open)
        {
            Prompt.Tell(Localization.T("Join ") + party.Info.Name, Localization.T("This host has no password and shares a party code: ask the host for it."));
            return;
        }
        var password = "";
        if (party.Info.Password)
        {
            // The prompt starts with the password remembered for this address.
            var typed = AskPartyPassword(party.Info.Name, S.JoinPassword(party.Address));
            if (typed is null) return;
            password = typed;
        }
        // Stored per address, even when empty for an open party.
        S.SetJoinPassword(party.Address, password);
        // The address goes into the code box, and the list marks the party Selected once its code
        // matches.
        _codeBox!.Text = party.Address;
        Ws.SaveSoon();
        // The join password box now shows the password stored for the new target.
        SyncSharedRows();
        // Forced redraw, so the Selected mark appears.
        _partySignature = "\0";
        RefreshParties();
        // The host's environment applies to this start only and is cleared in the finally block.
        SeamlessSettings.PendingHostOptions = PartyDiscovery.AdoptEnv(party.Info, party.Rules);
        try { await StartJoin(); }
        finally { SeamlessSettings.PendingHostOptions = null; }
    }

    private void SetHostType(bool isPublic)
    {
        // Stores the type, writes it to the game's settings with the current listing switch, and
        // moves the segment without raising Changed.
        S.Set("party_host_public", isPublic ? "1" : "0");
        ApplyHostMode(isPublic, Ini.Get("party_discovery", "1") == "1");
        _hostMode.Select(isPublic ? 0 : 1, notify: false);
        Ws.SaveSoon();
        ShowMode();
        UpdateVpn();
    }

    /// <summary>With the host type never chosen and the Nightwatch VPN shipped, the party starts
    /// out public.</summary>
    private void DefaultHostType()
    {
        // An unset type with the VPN shipped becomes public; previews keep their pinned type.
        if (_previewPublic is null
            && NightwatchVpn.Shipped is not null
            && S.Str("party_host_public").Length == 0)
            SetHostType(isPublic: true);
    }

    /// <summary>Says that Nightwatch Online needs the Nightwatch VPN, and how to play without
    /// it.</summary>
    public static void TellVpnNeeded()
        => Prompt.Tell(Localization.T("Nightwatch Online"), Localization.T("Nightwatch Online is optional. It needs our VPN, built on OpenVPN: press \"Install\" in the Nightwatch VPN box above the password. To play online without it, pick UPnP/VPN/LAN as the Party type (UPnP, port forwarding, Radmin or another VPN, or LAN)."));

    /// <summary>Hosting publicly with the Nightwatch VPN installed.</summary>
    public static bool HostsOnline(LauncherSettings s) =>
        s.Str("party_mode") == "host" && NightwatchVpn.Shipped is not null && s.Str("party_host_public") != "0"
        && NightwatchVpn.Backend() is not null;

    /// <summary>"Host" pressed while hosting online: waits for VPN work in progress, and with the
    /// tunnel down offers to connect or to switch to UPnP/VPN/LAN. Reports whether the game may
    /// start.</summary>
    public async Task<bool> ReadyToHostOnline()
    {
        while (_vpn.Busy || _vpnSetup) await Task.Delay(500);
        // Fresh adapters, read after the VPN work finished.
        _adapters = await Task.Run(NetworkRoute.Enumerate);
        // With the tunnel up, the game may start.
        if (VpnLobby.TunnelIp(_adapters) is not null) return true;
        // Button 0 switches to UPnP/VPN/LAN and 1 connects; anything else cancels.
        var choice = Prompt.Choose(Localization.T("Nightwatch Online"),
            Localization.T("The Nightwatch VPN is not connected, so players on Nightwatch Online can't see or join your party. Connect, or switch to UPnP/VPN/LAN to host without it."),
            Localization.T("Switch to UPnP/VPN/LAN"), Localization.T("Connect and play"));
        // Switching type still returns false, so this press ends and the player presses Host
        // again.
        if (choice == 0) SetHostType(isPublic: false);
        if (choice != 1) return false;
        // ToggleVpn returns once its connect has settled or failed, and the adapters it read
        // decide the answer.
        await ToggleVpn();
        return VpnLobby.TunnelIp(_adapters) is not null;
    }

    /// <summary>Hosting publicly while the Nightwatch VPN is not installed.</summary>
    public static bool NeedsVpn(LauncherSettings s) =>
        s.Str("party_mode") == "host" && NightwatchVpn.Shipped is not null
        && s.Str("party_host_public") != "0" && NightwatchVpn.Backend() is null;

    /// <summary>A new set of Nightwatch VPN controls; <paramref name="shown"/> names the elements
    /// that show and hide with it.</summary>
    private VpnUi NewVpnUi(Func<VpnUi, UIElement[]> shown)
    {
        var status = Text("", "RowTitle");
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(0, 0, 12, 0);
        var note = Text("", "Faint");
        note.TextWrapping = TextWrapping.Wrap;
        // The ring spins only while VPN work runs.
        var ring = new ProgressRing { Width = 18, Height = 18, IsIndeterminate = true, Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed };
        // The main button installs, connects or disconnects, depending on state, through
        // VpnBarClick.
        var install = SmallButton(Localization.T("Install"), (SymbolRegular)0xF151, async (_, _) => await VpnBarClick(), ControlAppearance.Secondary);
        install.VerticalAlignment = VerticalAlignment.Center;
        var uninstall = SmallButton(Localization.T("Uninstall"), (SymbolRegular)0xF34D, async (_, _) => await UninstallVpn(), ControlAppearance.Secondary);
        uninstall.VerticalAlignment = VerticalAlignment.Center;
        uninstall.Margin = new Thickness(8, 0, 0, 0);
        // Created with no shown elements first, so the shown function can be given the record and
        // refer to its parts.
        var ui = new VpnUi(new Ellipse
        {
            Width = 10,
            Height = 10,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, status, note, ring, install, uninstall, []);
        // with makes a copy, and that copy is what gets registered and returned.
        ui = ui with { Shown = shown(ui) };
        // Registered for UpdateVpn.
        _vpnUis.Add(ui);
        return ui;
    }

    private static SolidColorBrush FrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush can't be changed afterwards and can be shared between elements and
        // threads.
        brush.Freeze();
        return brush;
    }

    private Border VpnBar()
    {
        Border? bar = null;
        // NewVpnUi calls the function at once, while bar is still null; the registered entry is
        // replaced at the end with the finished bar.
        var ui = NewVpnUi(_ => [bar!]);
        // The buttons dock right; the dot, status and note fill the rest.
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Children = { ui.Ring, ui.Button, ui.Uninstall } };
        DockPanel.SetDock(buttons, Dock.Right);
        bar = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(14, 8, 14, 4),
            Visibility = Visibility.Collapsed,
            Child = new DockPanel
            {
                Children =
                {
                    buttons,
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { ui.Dot, ui.Status } },
                            ui.Note,
                        },
                    },
                },
            },
        };
        bar.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        // The last entry is this bar's, since NewVpnUi added it and nothing was added since.
        _vpnUis[^1] = ui with { Shown = [bar] };
        return bar;
    }

    private async Task VpnBarClick()
    {
        // Presses while VPN work runs are ignored.
        if (_vpn.Busy || _vpnSetup) return;
        // Install when there is no backend; otherwise connect or disconnect.
        if (NightwatchVpn.Backend() is null) await InstallVpn();
        else await ToggleVpn();
    }

    private async Task InstallVpn()
    {
        // Setup declined or failed: only the check runs again.
        if (await SetUpOpenVpn() is null) { RunCheck(); return; }
        // "Install" ends with the switches usable and the host in the shape public hosting writes.
        if (S.Str("party_mode") == "host") SetHostType(isPublic: true);
        // Connects unless the tunnel is already up.
        if (VpnLobby.TunnelIp(_adapters) is null) await ToggleVpn();
        RunCheck();
    }

    private async Task UninstallVpn()
    {
        // Busy, or nothing installed: nothing to do.
        if (_vpn.Busy || _vpnSetup || NightwatchVpn.Backend() is not { } gui) return;
        if (Ws.Game.Running)
        {
            Prompt.Tell(Localization.T("Nightwatch VPN"), Localization.T("Close the game before uninstalling the Nightwatch VPN."));
            return;
        }
        // Fresh adapters, to see whether the tunnel is up.
        _adapters = await Task.Run(NetworkRoute.Enumerate);
        var connected = VpnLobby.TunnelIp(_adapters) is not null;
        // A tunnel held by another launcher window is left alone.
        if (connected && !NightwatchVpn.OwnedHere)
        {
            _vpnNote = Localization.T("Another launcher window holds the connection.");
            UpdateVpn();
            return;
        }
        // The text differs under Wine, where NetworkManager holds the connection.
        if (!Prompt.Confirm(Localization.T("Uninstall Nightwatch VPN"),
                WineHost.IsWine
                    ? Localization.T("This ends the connection, removes the Nightwatch connection from NetworkManager and deletes the key files in ~/.local/share/nightwatch-vpn. NetworkManager's OpenVPN plugin stays. Your personal VPN key stays in the launcher for a later setup.")
                    : Localization.T("This removes OpenVPN GUI and its network components, and ends the connection. Windows may ask for administrator permission. Your personal VPN key stays on this PC for a later install."),
                Localization.T("Uninstall")))
            return;
        // The tunnel goes down first; if it stays up, nothing is removed.
        if (connected)
        {
            await ToggleVpn();
            if (VpnLobby.TunnelIp(_adapters) is not null) return;
        }
        // _vpnSetup holds off other VPN work while removing.
        _vpnSetup = true;
        _vpnNote = Localization.T("Uninstalling…");
        UpdateVpn();
        // The GUI backend is ended off the UI thread.
        await Task.Run(() => NightwatchVpn.ExitGui(gui));
        // Under Wine the removal's outcome is mapped onto Installed or Failed, so one switch
        // reports both platforms; Installed here means removed.
        var outcome = WineHost.IsWine
            ? await LinuxVpn.RemoveAsync() ? OpenVpnSetupResult.Installed : OpenVpnSetupResult.Failed
            : await OpenVpnSetup.UninstallAsync();
        _vpnSetup = false;
        _vpnNote = outcome switch
        {
            OpenVpnSetupResult.Installed => Localization.T("Nightwatch VPN uninstalled."),
            OpenVpnSetupResult.Declined => Localization.T("Uninstall was cancelled, so nothing was removed."),
            OpenVpnSetupResult.Busy => Localization.T("Another installer is running. Wait for it to finish and press Uninstall again."),
            OpenVpnSetupResult.Failed => WineHost.IsWine
                ? Localization.T("The Nightwatch connection could not be removed. Remove it in NetworkManager (connection Nightwatch) or run: ") + LinuxVpn.ManualCommand("remove")
                : Localization.T("OpenVPN could not be removed. Try again, or remove it in Windows Settings, under Apps."),
            OpenVpnSetupResult.NotOurs => Localization.T("This OpenVPN was not installed by Nightwatch Co-op. Remove it in Windows Settings, under Apps."),
            OpenVpnSetupResult.Missing or OpenVpnSetupResult.Tampered => Localization.T("The OpenVPN installer in this package is damaged or missing. Reinstall Nightwatch Co-op, or play with UPnP, VPN or LAN."),
            _ => Localization.T("OpenVPN could not be removed. Try again, or remove it in Windows Settings, under Apps."),
        };
        UpdateVpn();
        RunCheck();
    }

    /// <summary>
    /// The informational version without the build metadata after '+': "1.4.0+abc123" gives
    /// "1.4.0"; empty without the attribute.
    /// </summary>
    private static string BuildVersion() =>
        typeof(SeamlessPage).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()
            ?.InformationalVersion.Split('+')[0] ?? "";

    /// <summary>Offers the Nightwatch VPN install once per launcher version, when it ships and is
    /// not installed; not under Wine.</summary>
    private void OfferVpnSetup()
    {
        // Runs once the window is idle, after the page is up.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
        async () =>
        {
            // Not in previews, not when the VPN isn't shipped or is already installed, and not
            // while VPN work runs.
            if (_previewPublic is not null || NightwatchVpn.Shipped is null
                || NightwatchVpn.Backend() is not null || _vpn.Busy || _vpnSetup)
                return;
            if (WineHost.IsWine)
                return;
            var version = BuildVersion();
            // Offered at most once per launcher version; the version is stored before InstallVpn
            // asks, so a declined offer is not repeated.
            if (S.Str("party_vpn_offered") == version) return;
            S.Set("party_vpn_offered", version);
            Ws.SaveSoon();
            // InstallVpn asks its own confirmation before anything is installed.
            await InstallVpn();
        });
    }

    /// <summary>Sets up the Nightwatch connection in NetworkManager from inside Proton: writes the
    /// key files and has the Linux side add the connection. Returns the backend, or null.</summary>
    private async Task<string?> SetUpLinuxVpn()
    {
        // No shipped endpoint: nothing to set up.
        if (NightwatchVpn.Shipped is not { } endpoint) return null;
        // Without the Linux home folder the key files have nowhere to go.
        if (LinuxVpn.Dir is null)
        {
            Prompt.Tell(Localization.T("Nightwatch VPN"), Localization.T("The Linux home folder could not be found from inside Proton, so the Nightwatch VPN cannot be set up here. You can still play with UPnP, VPN or LAN."));
            return null;
        }
        // Declining leaves everything as it was.
        if (!Prompt.Confirm(Localization.T("Set up online play"),
                Localization.T("Online play uses the Nightwatch VPN network. On Linux and Steam Deck it runs through NetworkManager's OpenVPN: setup adds one connection called Nightwatch and keeps its key files in ~/.local/share/nightwatch-vpn. If NetworkManager's OpenVPN plugin is missing, the next window shows the commands to install it."),
                Localization.T("Set up and continue"), Localization.T("Want to know more?"),
                "https://nightwatch.example/#nightwatch-online"))
            return null;

        // Other VPN work is held off while the setup runs.
        _vpnSetup = true;
        _vpnNote = Localization.T("Setting up online play…");
        UpdateVpn();
        var host = LinuxVpnResult.Failed;
        try
        {
            // The keys for the endpoint are readied in the config folder.
            var install = await NightwatchVpn.ReadyAsync(endpoint, Paths.ConfigDir);
            // The files are written off the UI thread.
            await Task.Run(() => NightwatchVpn.WriteLinuxFiles(install));
            // The Linux side adds the connection; its result decides the note below.
            host = await LinuxVpn.RunAsync("setup", 60);
        }
        catch (VpnException e)
        {
            // A key failure gets the message for its failure kind.
            _vpnSetup = false;
            _vpnNote = VpnMessage(e);
            UpdateVpn();
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            _vpnSetup = false;
            _vpnNote = Localization.T("Could not write the VPN key files in the Linux home folder.");
            UpdateVpn();
            return null;
        }
        _vpnSetup = false;
        // Ok clears the note; any refusal explains itself in HostMessage's words.
        _vpnNote = host == LinuxVpnResult.Ok ? "" : HostMessage(host);
        UpdateVpn();
        // Refusals the player can act on show the commands to run; the bar is updated again after
        // that dialog closes.
        TellHostSetup(host, "setup");
        UpdateVpn();
        // The backend as it now stands; null leaves the page on UPnP/VPN/LAN.
        return NightwatchVpn.Backend();
    }

    /// <summary>What a setup step the Linux side refused says, in plain words.</summary>
    private static string HostMessage(LinuxVpnResult host) => host switch
    {
        LinuxVpnResult.NoHost => Localization.T("The launcher could not run the Nightwatch VPN setup on the Linux side. Run the command it shows in a terminal."),
        LinuxVpnResult.NoNmcli or LinuxVpnResult.NoPlugin => Localization.T("NetworkManager's OpenVPN plugin is not installed."),
        LinuxVpnResult.NmDown => Localization.T("NetworkManager is not running."),
        LinuxVpnResult.Denied => Localization.T("NetworkManager did not allow the launcher to change connections. Run the command it shows in a terminal of your own desktop session."),
        LinuxVpnResult.NoProfile or LinuxVpnResult.NoConnection => Localization.T("The Nightwatch connection is missing in NetworkManager. Press Install to set it up again."),
        _ => Localization.T("NetworkManager could not start the connection."),
    };

    /// <summary>Shows what the player has to run on the Linux side when the launcher could not:
    /// the plugin install lines, or the one command; offers to copy them.</summary>
    private void TellHostSetup(LinuxVpnResult host, string verb)
    {
        // Ok needs nothing, and Failed has no command to offer.
        if (host is LinuxVpnResult.Ok or LinuxVpnResult.Failed) return;

        // A missing nmcli or plugin gets the install lines; other refusals get the one command.
        var needsPlugin = host is LinuxVpnResult.NoNmcli or LinuxVpnResult.NoPlugin;
        var commands = needsPlugin ? LinuxVpn.SteamOsCommands(verb) : LinuxVpn.ManualCommand(verb);
        var explanation = needsPlugin
            ? Localization.T("The Nightwatch VPN on Linux needs NetworkManager's OpenVPN plugin. On a Steam Deck switch to Desktop Mode, open Konsole and run these lines once (the first lines unlock the read-only system; a SteamOS update can remove the plugin again). On other distributions install the plugin your distribution calls network-manager-openvpn or NetworkManager-openvpn, then run the last line only. When it says ok, come back here: the launcher notices.")
            : host == LinuxVpnResult.Denied
                ? Localization.T("NetworkManager did not allow the launcher to do this from inside Proton. Open a terminal in your own desktop session (on a Steam Deck: Desktop Mode, Konsole) and run this line. When it says ok, come back here: the launcher notices.")
                : Localization.T("The launcher could not do this step from inside Proton. Open a terminal (on a Steam Deck: Desktop Mode, Konsole) and run this line once. When it says ok, come back here: the launcher notices.");
        // Button 1 copies the commands.
        if (Prompt.Choose(Localization.T("Nightwatch VPN on Linux"), explanation + "\n\n" + commands,
                Localization.T("Close"), Localization.T("Copy the commands")) == 1) ClipboardText.Set(commands);
    }

    /// <summary>After asking, runs the OpenVPN installer shipped in the package; under Wine sets up
    /// NetworkManager instead. Returns the backend, or null; the page falls back to
    /// UPnP/VPN/LAN.</summary>
    private async Task<string?> SetUpOpenVpn()
    {
        // Under Wine the NetworkManager path is taken instead.
        if (WineHost.IsWine) return await SetUpLinuxVpn();
        // Without the packaged installer there is nothing to run.
        if (!File.Exists(OpenVpnSetup.PackagedMsi))
        {
            Prompt.Tell(Localization.T("Nightwatch VPN"), Localization.T("The OpenVPN installer in this package is damaged or missing. Reinstall Nightwatch Co-op, or play with UPnP, VPN or LAN."));
            return null;
        }
        // Declining leaves the page on UPnP/VPN/LAN.
        if (!Prompt.Confirm(Localization.T("Set up online play"),
                Localization.T("Online play uses the Nightwatch VPN network. Setup will install OpenVPN GUI and the required networking components. Windows may ask for administrator permission."),
                Localization.T("Install and continue"), Localization.T("Want to know more?"),
                "https://nightwatch.example/#nightwatch-online"))
            return null;

        _vpnSetup = true;
        _vpnNote = Localization.T("Setting up online play…");
        UpdateVpn();
        // The bar shows the setup note while the installer runs.
        var outcome = await OpenVpnSetup.InstallAsync();
        _vpnSetup = false;
        // Installed clears the note only when a backend is now found; otherwise the general
        // failure text shows.
        _vpnNote = outcome switch
        {
            OpenVpnSetupResult.Installed when NightwatchVpn.Backend() is not null => "",
            OpenVpnSetupResult.Declined => Localization.T("Setup was cancelled, so nothing was installed. You can still play with UPnP, VPN or LAN."),
            OpenVpnSetupResult.Busy => Localization.T("Another installer is running. Wait for it to finish and press Connect again."),
            OpenVpnSetupResult.Missing or OpenVpnSetupResult.Tampered => Localization.T("The OpenVPN installer in this package is damaged or missing. Reinstall Nightwatch Co-op, or play with UPnP, VPN or LAN."),
            _ => Localization.T("OpenVPN could not be installed. You can still play with UPnP, VPN or LAN."),
        };
        UpdateVpn();
        return NightwatchVpn.Backend();
    }

    /// <summary>Disconnects an idle Nightwatch VPN or connects it again, as <c>VpnIdle</c> decides;
    /// only while the player wants the connection.</summary>
    public async Task VpnIdleCheck(VpnIdleTrigger trigger, bool windowActive, DateTime? inactiveSince)
    {
        // Only while the VPN ships, is installed and is wanted by the player.
        if (NightwatchVpn.Shipped is null || NightwatchVpn.Backend() is null || !_vpnWanted) return;
        _adapters = await Task.Run(NetworkRoute.Enumerate);
        // Every input VpnIdle.Decide needs, including the idle time parsed from vpn_idle_minutes.
        var state = new VpnIdleState(
            S.Bool("vpn_idle_disconnect"), _vpnWanted, NightwatchVpn.OwnedHere,
            VpnLobby.TunnelIp(_adapters) is not null, _vpn.Busy || _vpnSetup,
            Ws.Game.Running, windowActive, inactiveSince,
            VpnIdle.IdleAfter(S.Str("vpn_idle_minutes")), DateTime.UtcNow);
        switch (VpnIdle.Decide(state, trigger))
        {
            case VpnIdleAction.Disconnect:
                // byPlayer false keeps _vpnWanted true, so the tunnel can come back when VpnIdle
                // later decides to connect.
                await ToggleVpn(byPlayer: false);
                _vpnNote = Localization.T("Disconnected while idle; it reconnects when you need it.");
                UpdateVpn();
                break;
            case VpnIdleAction.Connect:
                await ToggleVpn(byPlayer: false);
                break;
        }
    }

    /// <summary>Connects or disconnects the Nightwatch VPN, installing it first when missing;
    /// <paramref name="byPlayer"/> records what the player wants.</summary>
    private async Task ToggleVpn(bool byPlayer = true)
    {
        // Needs the shipped endpoint and no VPN work in progress.
        if (NightwatchVpn.Shipped is not { } endpoint || _vpn.Busy || _vpnSetup) return;
        _adapters = await Task.Run(NetworkRoute.Enumerate);
        var up = VpnLobby.TunnelIp(_adapters) is not null;
        if (up && !NightwatchVpn.OwnedHere) return;    // held by another launcher window
        // A tunnel that is up with no backend can't be controlled from here.
        if (up && NightwatchVpn.Backend() is null)
        {
            _vpnNote = Localization.T("Could not start the connection through OpenVPN.");
            UpdateVpn();
            return;
        }
        var gui = NightwatchVpn.Backend();
        if (gui is null)
        {
            // No backend yet: install first; a declined or failed install ends the toggle.
            if (await SetUpOpenVpn() is not { } installed) return;
            gui = installed;
        }

        // Old messages are cleared before new work.
        _vpnNote = "";
        try
        {
            if (up)
            {
                // Only a switch the player made changes what the player wants; idle switching does not.
                if (byPlayer) _vpnWanted = false;
                // The phase changes, and the bar shows it, before the blocking disconnect runs.
                _vpn.BeginDisconnect(DateTime.UtcNow);
                UpdateVpn();
                await Task.Run(() => NightwatchVpn.Disconnect(gui));
            }
            else
            {
                // Ownership is taken before connecting; another window holding it stops the
                // connect.
                if (!NightwatchVpn.TryOwn())
                {
                    _vpnNote = Localization.T("Another launcher window holds the connection.");
                    UpdateVpn();
                    return;
                }
                if (byPlayer) _vpnWanted = true;
                _vpn.BeginConnect(DateTime.UtcNow);
                UpdateVpn();
                // Keys for the endpoint, from the config folder.
                var install = await NightwatchVpn.ReadyAsync(endpoint, Paths.ConfigDir);
                await Task.Run(() => NightwatchVpn.Connect(install, gui));
            }
            // Waits until the tunnel state settles, then returns so the cleanup below does not
            // run.
            await WatchVpn(gui);
            return;
        }
        catch (VpnException e)
        {
            _vpnNote = VpnMessage(e);
            // A Linux-side refusal stops the phase, updates the bar and shows what to run.
            if (e.Failure == VpnFailure.Host)
            {
                _vpn.Abort(tunnelUp: false);
                UpdateVpn();
                TellHostSetup(e.Host, "up");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception
            or System.Security.Cryptography.CryptographicException)
        {
            _vpnNote = Localization.T("Could not start the connection through OpenVPN.");
        }
        // After a failure the phase is reset to match the tunnel as it is.
        _vpn.Abort(tunnelUp: VpnLobby.TunnelIp(_adapters) is not null);
        // A tunnel that ended up off gives up this window's ownership.
        if (_vpn.Phase == VpnPhase.Off) NightwatchVpn.ReleaseOwnership();
        RefreshRoute();
        UpdateVpn();
    }

    /// <summary>Polls the adapters until the connect or disconnect settles; a connect that times
    /// out is taken back.</summary>
    private async Task WatchVpn(string gui)
    {
        // The direction is noted before the loop, since the phase changes as it settles.
        var connecting = _vpn.Phase == VpnPhase.Connecting;
        while (_vpn.Busy)
        {
            // Every half second the adapters are read and _vpn decides whether the change has
            // arrived or timed out.
            await Task.Delay(500);
            _adapters = await Task.Run(NetworkRoute.Enumerate);
            _vpn.Observe(VpnLobby.TunnelIp(_adapters) is not null, DateTime.UtcNow);
        }
        if (_vpn.TimedOut)
        {
            // The message depends on the direction and the platform.
            _vpnNote = connecting
                ? Localization.T("The connection did not come up: the VPN server may be full, or a firewall blocks it. You can still play with UPnP, VPN or LAN.")
                : WineHost.IsWine
                    ? Localization.T("NetworkManager did not confirm the disconnect. Disconnect Nightwatch in its network menu, or run: ") + LinuxVpn.ManualCommand("down")
                    : Localization.T("OpenVPN did not confirm the disconnect. Check its tray icon.");
            // A connect that timed out is disconnected.
            if (connecting) await Task.Run(() => NightwatchVpn.Disconnect(gui));
        }
        if (_vpn.Phase == VpnPhase.Off) NightwatchVpn.ReleaseOwnership();
        RefreshRoute();
        UpdateVpn();
    }

    private static string VpnMessage(VpnException e) => e.Failure switch
    {
        VpnFailure.Blocked => Localization.T("This install is blocked."),
        VpnFailure.RateLimited => NightwatchVpn.FormatSignUpLimit(e.RetryAfterSeconds),
        VpnFailure.PinMismatch => Localization.T("The VPN server could not prove who it is, so nothing was sent."),
        VpnFailure.Unreachable => Localization.T("Could not reach the VPN server. Check your connection and try again."),
        VpnFailure.Protect => Localization.T("Could not read the VPN keys for this Windows user."),
        VpnFailure.Host => HostMessage(e.Host),
        _ => Localization.T("The VPN server refused the request."),
    };

    /// <summary>Brings every set of VPN controls up to date with the tunnel, the install and any
    /// work in progress.</summary>
    private void UpdateVpn()
    {
        var up = VpnLobby.TunnelIp(_adapters) is not null;
        var busy = _vpn.Busy || _vpnSetup;
        var installed = NightwatchVpn.Backend() is not null;
        // The bars show when the VPN ships, or in a preview.
        var shown = NightwatchVpn.Shipped is not null || _previewPublic is not null
            ? Visibility.Visible : Visibility.Collapsed;
        // A stored message wins, then the disconnecting phase, then any other busy state.
        var note = _vpnNote.Length > 0 ? _vpnNote
            : _vpn.Phase == VpnPhase.Disconnecting ? Localization.T("Disconnecting…")
            : busy ? Localization.T("Connecting…")
            : "";
        foreach (var ui in _vpnUis)
        {
            foreach (var element in ui.Shown) element.Visibility = shown;
            ui.Status.Text = !installed
                ? Localization.T("Nightwatch VPN not installed")
                : up ? Localization.T("Nightwatch VPN connected") : Localization.T("Nightwatch VPN disconnected");
            // The button reads Install, Disconnect or Connect from the same two facts as the
            // status line.
            ui.Button.Content = !installed ? Localization.T("Install") : up ? Localization.T("Disconnect") : Localization.T("Connect");
            ui.Button.Icon = new SymbolIcon { Symbol = !installed ? (SymbolRegular)0xF151 : (SymbolRegular)0xF45B };
            ui.Dot.Fill = up ? VpnUpDot : VpnDownDot;
            ui.Dot.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
            // The button and Uninstall are disabled while VPN work or a host-type change runs, and
            // while the tunnel is up in another window's hands.
            ui.Button.IsEnabled = !busy && !_changingHost && (!up || NightwatchVpn.OwnedHere);
            ui.Uninstall.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
            ui.Uninstall.IsEnabled = !busy && !_changingHost && (!up || NightwatchVpn.OwnedHere);
            ui.Ring.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            SetHint(ui.Note, note);
        }
        // A private host's pane hides its VPN bar after the loop showed it.
        if (S.Str("party_mode") == "host" && !IsPublic) _hostVpnBar.Visibility = Visibility.Collapsed;
        if (NightwatchVpn.Shipped is null) return;
        // A tunnel that is up but not owned, with a profile on disk and no phase running, is taken
        // over by this window.
        if (up && !NightwatchVpn.OwnedHere && !_vpn.Busy && File.Exists(NightwatchVpn.ProfilePath))
            NightwatchVpn.TryOwn();
        // Once the tunnel is up and idle, the note is cleared for the next update; this update has
        // already shown it.
        if (up && !busy) _vpnNote = "";
    }
}
