/*
 * Builds the controls settings page: mouse and gamepad options stored through Ini, a table of
 * every action with its keyboard and mouse chips and its controller button, a modal capture
 * overlay, and a profile picker with save, share and import. Clicking a chip cell or a controller
 * button calls BeginCapture or BeginPadCapture. Only one capture is open at a time, because each
 * of these clears the other's state. Key handlers, the overlay's mouse events, quick buttons or
 * PollPad then reach Commit or CommitPad, which close the overlay before writing. Changed then
 * schedules a save, redraws the table and reselects the profile whose bindings match, as judged by
 * SameBindings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Grid = System.Windows.Controls.Grid;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;
using Panel = System.Windows.Controls.Panel;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace BloodborneLauncher.Views;

/// <summary>Every key, with shared inputs shown so a choice does not surprise.</summary>
public sealed class ControlsPage : LauncherPage
{
    /// <summary>
    /// Emptied and refilled by each Rebuild: a header row, then a heading and one row per action
    /// for every group with a filter match.
    /// </summary>
    private readonly StackPanel _table = new();
    /// <summary>
    /// Opened only when Rebuild finds an input shared by two actions or one listed in
    /// InputMap.Reserved.
    /// </summary>
    private readonly InfoBar _conflicts;
    private readonly TextBox _search;
    private readonly TextBlock _padStatus;
    /// <summary>
    /// A dim layer over the whole page that holds the capture dialog. It is collapsed except while
    /// capturing, and focusable so keyboard focus can be put on it.
    /// </summary>
    private readonly Grid _overlay;
    /// <summary>
    /// Rewritten by BeginCapture and BeginPadCapture each time the dialog opens. The feedback line
    /// is cleared on each opening and filled only by the key handler.
    /// </summary>
    private readonly TextBlock _captureTitle, _captureFeedback, _captureHelp, _captureBoxText;
    /// <summary>
    /// One quick button per controller button. It is shown only during a controller capture.
    /// </summary>
    private readonly WrapPanel _padChoices;
    /// <summary>
    /// Ticks every 16 ms while a controller press is awaited. It starts only in BeginPadCapture
    /// when listening is possible, and stops in EndCapture or in PollPad.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _padTimer;
    private string? _padInput;      // the friendly input being rebound, while listening
    /// <summary>
    /// The action whose controller button is being chosen, set together with _padInput; CommitPad
    /// does nothing unless both are set.
    /// </summary>
    private ControlDef? _padControl;
    private string? _padState;      // identity of the devices last seen, to spot a change
    /// <summary>
    /// UpdatePadStatus also reads this: a change within the last two minutes makes it report the
    /// pad as responding.
    /// </summary>
    private DateTime? _padSeen;     // when the devices last changed
    /// <summary>
    /// Buttons seen held on the previous poll. PollPad reports only buttons missing from this set,
    /// so a button held down commits once, not on every tick.
    /// </summary>
    private HashSet<string> _padHeld = [];
    /// <summary>
    /// Non-null only during a keyboard and mouse capture. The page's key handlers return at once
    /// when both this and _padInput are null.
    /// </summary>
    private ControlDef? _target;
    /// <summary>
    /// Set when the dialog was opened from a cell's + button; Commit then adds the input instead of
    /// assigning it.
    /// </summary>
    private bool _addMode;
    /// A modifier that went down while capturing, kept until a key or click is
    /// chosen with it or it is let go alone (then it is the binding).
    private string? _pendingModifier;

    /// <summary>
    /// These four are assigned in the constructor's Profiles section, before the first FillProfiles
    /// call reads them.
    /// </summary>
    private ComboBox _profileBox = null!;
    private TextBlock _profileHint = null!;
    private Button _deleteProfile = null!;
    /// <summary>
    /// True while FillProfiles rewrites the combo box. Setting SelectedItem raises
    /// SelectionChanged, and without this guard ProfileChosen would apply a profile just by
    /// refilling the list.
    /// </summary>
    private bool _fillingProfiles;
    /// <summary>
    /// The profiles as last loaded by FillProfiles. Matching, SaveProfile and Offer search this
    /// list rather than reloading it.
    /// </summary>
    private List<ControlProfiles.Profile> _profiles = [];

    /// <summary>
    /// The constructor adds sections to Body in display order. Last, it wraps the page in a grid so
    /// the capture overlay can sit above the scrolled content.
    /// </summary>
    public ControlsPage() : base(Localization.T("Controls"),
        Localization.T("Keyboard and mouse for every action, the mouse camera, and shareable profiles. Gamepads work as on PS4."))
    {
        // The keyboard & mouse group: how the port reads the keys and the camera.
        Group(Localization.T("Keyboard & mouse"));
        // Kept so its Click handler can show or hide the mouse rows and redraw the table.
        var pc = ToggleRow(SegoeFluentIcons.Keyboard, Localization.T("PC controls"),
            Localization.T("The keyboard and mouse layout below; off keeps the gamepad-style keys"),
            () => Ini.Get("pc_controls", "1") != "0", v => Ini.Set("pc_controls", v ? "1" : "0"));
        // Rows given `mouse` as their target go into this panel, so they can be hidden together
        // when PC controls is off.
        var mouse = new StackPanel();
        ToggleRow(SegoeFluentIcons.Mouse, Localization.T("Mouse camera"), Localization.T("The mouse turns the game's own camera by raw counts, at any frame rate"),
            () => Ini.Get("mouse_camera", "1") != "0", v => Ini.Set("mouse_camera", v ? "1" : "0"), mouse);
        // On by default: the game's own cursor, for hovering and clicking in its menus.
        ToggleRow(SegoeFluentIcons.Cursor, Localization.T("Mouse in menus"),
            Localization.T("The mouse becomes a pointer in the game's menus: hover and click items"),
            () => Ini.Get("mouse_menu", "1") != "0", v => Ini.Set("mouse_menu", v ? "1" : "0"), mouse);
        // Off by default: with a menu open the game keeps the keys and moves the
        // cursor instead. On, the keys stay your character's and the arrow keys move
        // the menu, while the mouse looks around.
        ToggleRow(SegoeFluentIcons.LockClosed, Localization.T("Move and look in menus"),
            Localization.T("With a menu open in the world, the movement and look keys stay your character's and the arrow keys move through the menu. The mouse turns the camera while Mouse in menus is off. Whether the character can walk then is up to the game. Applied at the next start"),
            () => Ini.Get("menu_move", "0") == "1", v => Ini.Set("menu_move", v ? "1" : "0"), mouse);
        // A negative value (below 0) is the low end for very high-DPI mice.
        SliderRow(SegoeFluentIcons.Put, Localization.T("Mouse sensitivity"),
            Localization.T("5 is the default; below 0 for high-DPI mice (each step 20% slower)"), -10, 20, 1,
            () => ParseDouble(Ini.Get("mouse_sensitivity", "5"), 5), v => Ini.Set("mouse_sensitivity", ((int)v).ToString()),
            format: "0", into: mouse);
        // These three ini toggles are placed in the mouse panel too, so they hide with the other
        // mouse rows.
        IniToggle(SegoeFluentIcons.Switch, Localization.T("Invert horizontal"), null, "mouse_invert_x", mouse);
        IniToggle(SegoeFluentIcons.ChevronDown, Localization.T("Invert vertical"), null, "mouse_invert_y", mouse);
        IniToggle(SegoeFluentIcons.Refresh, Localization.T("Camera auto-rotation"),
            Localization.T("Let the camera turn by itself with movement, as with a gamepad"), "mouse_auto_rotation", mouse);
        ToggleRow(SegoeFluentIcons.TouchPointer, Localization.T("Hide mouse cursor"),
            Localization.T("Hidden 2 seconds after the mouse stops moving; moving it brings it back"),
            () => Ini.Get("hide_cursor", "1") != "0", v => Ini.Set("hide_cursor", v ? "1" : "0"), mouse);
        // Added only after its rows were built into it, which places the whole block right under
        // the PC controls toggle.
        Body.Children.Add(mouse);
        // IsChecked is a nullable bool; only true shows the rows, so an indeterminate state hides
        // them.
        void SetMouseRows() => mouse.Visibility = pc.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Rebuild rereads pc_controls, which decides whether the keyboard cells in the table are
        // enabled.
        pc.Click += (_, _) => { SetMouseRows(); Rebuild(); };
        // Sets the first visibility from the saved state, before any click.
        SetMouseRows();

        Group(Localization.T("Profiles"));
        // Filled and kept in step by FillProfiles; picking an item runs ProfileChosen.
        _profileBox = new ComboBox { Width = 260, VerticalAlignment = VerticalAlignment.Center };
        ComboSearch.Attach(_profileBox);
        // This also fires on programmatic selection; ProfileChosen returns early while
        // _fillingProfiles is set.
        _profileBox.SelectionChanged += (_, _) => ProfileChosen();
        // FillProfiles enables this only when the matched profile is not built in.
        _deleteProfile = IconButton(SegoeFluentIcons.Delete, Localization.T("Delete this profile"), (_, _) => DeleteProfile());
        // The card's hint text block comes back through `out`; FillProfiles writes the profile's
        // description and author into it.
        Add(Card(SegoeFluentIcons.FileKeyBoard, Localization.T("Profile"), "", Row(_profileBox, _deleteProfile), out _profileHint));
        // The negative top margin pulls the button row up under the profile card, and the left
        // margin lines it up with the card's text.
        var io = new WrapPanel { Margin = new Thickness(46, -4, 0, 12) };
        io.Children.Add(SmallButton(Localization.T("Save as…"), SegoeFluentIcons.Save, (_, _) => SaveProfile()));
        io.Children.Add(SmallButton(Localization.T("Copy JSON"), SegoeFluentIcons.Copy, (_, _) => CopyProfile()));
        io.Children.Add(SmallButton(Localization.T("Export file…"), SegoeFluentIcons.Download, (_, _) => ExportProfile()));
        io.Children.Add(SmallButton(Localization.T("Import file…"), SegoeFluentIcons.Upload, (_, _) => ImportFile()));
        // The async lambda awaits ImportLinkAsync, which catches its own failures and shows them
        // in a dialog.
        io.Children.Add(SmallButton(Localization.T("Import from link…"), SegoeFluentIcons.Link, async (_, _) => await ImportLinkAsync()));
        // Spaces every button the same, both when the row wraps and across it.
        foreach (var button in io.Children) ((FrameworkElement)button).Margin = new Thickness(0, 4, 6, 0);
        // Profiles are small JSON files: save one, copy it to paste anywhere, or
        // import anyone else's from a paste link.
        Add(Card(SegoeFluentIcons.Share, Localization.T("Save and share"),
            Localization.T("Profiles are small JSON files. Copy one and paste it on any paste site ") +
            Localization.T("(Pastebin, GitHub Gist, Rentry, hastebin…) to share it; others import it from the link."), null, out _));
        // Added after the share card, so the buttons sit below both cards.
        Body.Children.Add(io);

        Group(Localization.T("Gamepad"));

        // The physical pad, named, so a controller that is not detected reads as
        // wrong rather than as a missing game button.
        Add(Card(SegoeFluentIcons.GameConsole, Localization.T("Controller"), "", null, out _padStatus));
        // The stored value defaults to "auto" when the key is missing; the choices come from
        // Choices.PadIcons.
        ComboRow(SegoeFluentIcons.Emoji, Localization.T("Controller icons"),
            Localization.T("The controller's buttons in the game's menus and prompts. Automatic shows PlayStation buttons with a PlayStation controller ") +
            Localization.T("and Xbox buttons (A, B, X, Y, LB, RT…) with any other; rebound buttons show as bound. Also in-game under System › PC Controls"),
            Choices.PadIcons, () => Ini.Get("pad_icons", "auto"), v => Ini.Set("pad_icons", v), width: 280);
        // Same pattern as the icons row, stored under button_prompts.
        ComboRow(SegoeFluentIcons.KeyboardStandard, Localization.T("Button prompts"),
            Localization.T("The button icons in the game's menus and prompts. Automatic shows your keys while the keyboard or mouse is in use, and the controller's buttons with a controller; also in-game under System › PC Controls"),
            Choices.ButtonPrompts, () => Ini.Get("button_prompts", "auto"), v => Ini.Set("button_prompts", v), width: 280);
        // Swapping the sticks here saves doing it in the game's own settings on
        // every controller and character: the right stick moves and the left looks.
        IniToggle(SegoeFluentIcons.Switch, Localization.T("Swap sticks"),
            Localization.T("Move with the right stick and look with the left"), "pad_swap_sticks", changed: Rebuild);
        // Unlike the stick swap above, the invert toggles pass no change handler, because the
        // table shows nothing that depends on them.
        IniToggle(SegoeFluentIcons.MoveMirrored, Localization.T("Invert camera left / right"),
            Localization.T("The camera stick's horizontal direction"), "pad_invert_look_x");
        IniToggle(SegoeFluentIcons.ChevronUpDown, Localization.T("Invert camera up / down"),
            Localization.T("The camera stick's vertical direction"), "pad_invert_look_y");
        // Range 0 to 30, stored as a rounded whole number: a slider value of 12.6 is saved as
        // "13". Text that does not parse reads as 0. The format string shows a literal percent
        // sign after the number.
        SliderRow(SegoeFluentIcons.Ring, Localization.T("Stick dead zone"),
            Localization.T("Ignores small stick movement, for sticks that drift. 0 = off (the game's own)"), 0, 30, 1,
            () => double.TryParse(Ini.Get("pad_deadzone", "0"), out var v) ? v : 0,
            v => Ini.Set("pad_deadzone", ((int)Math.Round(v)).ToString()), format: "0'%'");

        // Two columns: the Actions title takes the remaining width, and the search box with Reset
        // all sits at its natural width on the right.
        var header = new Grid { Margin = new Thickness(2, 24, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The title reuses the GroupHeader style, but its margin is cleared so it lines up with
        // the search box.
        var title = Text(Localization.T("Actions"), "GroupHeader");
        title.Margin = new Thickness(0);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        _search = new TextBox
        {
            PlaceholderText = Localization.T("Filter actions or keys"),
            PlaceholderEnabled = true,
            Width = 210,
            Icon = Icon(SegoeFluentIcons.Search),
        };
        // Every keystroke in the filter rebuilds the whole table.
        _search.TextChanged += (_, _) => Rebuild();
        // Reset all asks for no confirmation and applies at once.
        header.Children.Add(Row(_search, SmallButton(Localization.T("Reset all"), SegoeFluentIcons.Reset,
            (_, _) =>
            {
                // Both the keyboard and the controller bindings go back to their defaults in one
                // step. Changed then saves, redraws and reselects the matching profile.
                Bindings.ResetAll(Ini);
                PadMap.ResetAll(Ini);
                Ws.Log(Localization.T("Key and controller bindings reset to the defaults."), LogLevel.Step);
                Changed();
            })));
        // Children[1] is the Row of search box and Reset button, the second child added; it moves
        // to the auto-width column.
        Grid.SetColumn(header.Children[1], 1);
        Body.Children.Add(header);
        // Three translated pieces joined into one paragraph, styled Faint and placed under the
        // Actions header.
        var intro = Text(
            Localization.T("Click an action and press a key, click a mouse button or turn the wheel. Each action takes one key and one ") +
            Localization.T("mouse input. × removes one, right-click unbinds the action. In the Controller column, pick the button for an ") +
            Localization.T("action: one already in use swaps over."), "Faint");
        intro.Margin = new Thickness(2, 0, 0, 8);
        Body.Children.Add(intro);

        // Not closable, so it always reflects the last Rebuild; Rebuild sets IsOpen, the title and
        // the message.
        _conflicts = new InfoBar
        {
            IsClosable = false,
            IsOpen = false,
            Severity = InfoBarSeverity.Warning,
            Margin = new Thickness(0, 0, 0, 8),
        };
        Body.Children.Add(_conflicts);
        // The table sits in a card with its own padding, after the conflicts bar.
        Body.Children.Add(new Card { Content = _table, Padding = new Thickness(12, 8, 12, 10) });

        // The capture overlay, drawn over the page: a click or a wheel turn on the
        // box is taken, a click outside the dialog cancels.
        _captureTitle = Text("", "PageTitle");
        // The help line changes with the capture kind: keys and mouse, or a controller.
        _captureHelp = Text("", "Muted");
        _captureHelp.Margin = new Thickness(0, 4, 0, 12);
        _captureFeedback = Text("", "Muted");
        // Drawn in the warning colour, because the key handler writes unbindable keys and pending
        // modifiers here.
        _captureFeedback.SetResourceReference(TextBlock.ForegroundProperty, "WarningTextBrush");
        // Centred in the capture box; it says what the box is waiting for.
        _captureBoxText = Text("", "Faint");
        _captureBoxText.HorizontalAlignment = HorizontalAlignment.Center;
        _captureBoxText.VerticalAlignment = VerticalAlignment.Center;
        _captureBoxText.TextAlignment = TextAlignment.Center;
        // Equal inputs that matter only while capturing: a click and a wheel turn.
        var captureBox = new Border
        {
            Height = 110,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = _captureBoxText,
            Tag = "capture-wheel",
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 10),
        };
        // Colours come from theme resources, so the box follows the current theme.
        captureBox.SetResourceReference(Border.BackgroundProperty, "PanelDeepBrush");
        captureBox.SetResourceReference(Border.BorderBrushProperty, "AccentTextFillColorPrimaryBrush");
        // This is the tunnelling preview, so marking it handled stops the bubbling mouse-down for
        // this click from reaching the box's ancestors.
        captureBox.PreviewMouseDown += (_, e) =>
        {
            e.Handled = true;
            // A test has its own quick buttons below; they must not be eaten here.
            if (_padInput != null) return;
            // MouseToken can return null for a button it does not name; then nothing is committed
            // and the dialog stays open.
            var token = InputMap.MouseToken(e.ChangedButton);
            // With Shift held, a left click commits the combination built by WithHeldModifiers,
            // not the bare click.
            if (token != null) Commit(WithHeldModifiers(token));
        };
        // Only the sign of Delta matters: any positive turn commits WheelUp, and anything else
        // commits WheelDown.
        captureBox.PreviewMouseWheel += (_, e) =>
        {
            e.Handled = true;
            // During a controller capture the wheel does nothing, but it is still marked handled.
            if (_padInput != null) return;
            Commit(e.Delta > 0 ? "WheelUp" : "WheelDown");
        };
        // Every pad button as a quick button, for picking one without pressing it.
        _padChoices = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        // Only buttons with a non-empty Sdl name get a quick button, since that name is what gets
        // bound.
        foreach (var button in PadMap.Buttons.Where(b => b.Sdl.Length > 0))
        {
            // The page's Button alias, so these quick buttons take the UI library's style.
            var quick = new Button
            {
                Content = button.Label,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 4, 4),
                FontSize = 12,
            };
            // The foreach variable is fresh on each pass, so every quick button commits its own
            // button's Sdl name.
            quick.Click += (_, _) => CommitPad(button.Sdl);
            _padChoices.Children.Add(quick);
        }
        // Reads the pad while a controller button is being chosen.
        _padTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        // PollPad stops this timer itself once the capture ends or a game starts.
        _padTimer.Tick += (_, _) => PollPad();

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Unbind chooses by capture kind: a controller capture binds an empty button name, and a
        // key capture passes null, which clears every input of the action.
        footer.Children.Add(SmallButton(Localization.T("Unbind"), SegoeFluentIcons.Clear, (_, _) =>
        {
            if (_padInput != null) CommitPad(""); else Commit(null);
        }));
        // Cancel writes nothing and only resets the capture state.
        footer.Children.Add(SmallButton(Localization.T("Cancel"), SegoeFluentIcons.ChromeClose, (_, _) => EndCapture()));
        // Dialog order from top to bottom: title, help, capture box, controller quick buttons,
        // feedback, then the footer buttons.
        var content = new StackPanel();
        content.Children.Add(_captureTitle);
        content.Children.Add(_captureHelp);
        content.Children.Add(captureBox);
        content.Children.Add(_padChoices);
        content.Children.Add(_captureFeedback);
        content.Children.Add(footer);
        // A fixed-width card centred in the overlay grid. Clicks on it do not cancel, because the
        // overlay checks the original source.
        var dialog = new Border
        {
            Width = 500,
            Padding = new Thickness(22, 18, 22, 16),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        dialog.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        dialog.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        // The background is needed so that clicks on the empty dimmed area hit the overlay at all;
        // a null WPF background is not hit-testable. Alpha 176 of 255 is about 69% opaque.
        _overlay = new Grid
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(Color.FromArgb(176, 16, 16, 18)),
            Focusable = true,
        };
        _overlay.Children.Add(dialog);
        // A click outside the dialog cancels.
        _overlay.MouseDown += (_, e) => { if (ReferenceEquals(e.OriginalSource, _overlay)) EndCapture(); };
        // The overlay goes into the same grid cell after Scroller, so it draws above the page.
        var host = new Grid();
        // Content is cleared before the host takes Scroller, because a WPF element can have only
        // one parent.
        Content = null;
        host.Children.Add(Scroller);
        host.Children.Add(_overlay);
        Content = host;

        // The handlers are preview events at page level, so they see keys before any focused
        // control inside the page does.
        PreviewKeyDown += Page_PreviewKeyDown;
        PreviewKeyUp += Page_PreviewKeyUp;
        // A plugged-in pad does not always raise a device notice, so check now and then.
        var padTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        padTimer.Tick += (_, _) => { if (IsVisible) UpdatePadStatus(); };
        padTimer.Start();
        // And while on this page: the pad the game reads. It opens a library of its
        // own, so it reads nothing while a game is running (which holds it) or a
        // bind is listening.
        var watchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        watchTimer.Tick += (_, _) =>
        {
            // Reading is skipped while the game runs, while any capture is open, or when SdlPad is
            // not available, so it never competes with them for the pad.
            if (!IsVisible || Ws.Game.Running || _target != null || _padInput != null ||
                !SdlPad.Available) return;
            // A string that identifies the connected devices, compared from tick to tick.
            var state = SdlPad.State();
            // The first reading only sets _padState, so opening the page does not count as a
            // change.
            if (_padState != null && state != _padState)
            {
                // A change after two quiet minutes refreshes the status; changes
                // that come close together are left alone.
                var fresh = _padSeen is { } seen && DateTime.Now - seen < TimeSpan.FromMinutes(2);
                _padSeen = DateTime.Now;
                if (!fresh) UpdatePadStatus();
            }
            // Stored on every tick that reads, changed or not.
            _padState = state;
        };
        watchTimer.Start();
        // The table and the profile list are rebuilt whenever Ws raises PortChanged.
        Ws.PortChanged += () => { Rebuild(); FillProfiles(); };
        // First fill, once every control the two methods use exists.
        Rebuild();
        FillProfiles();
    }

    /// <summary>
    /// Each showing refreshes the pad line, the table and the profile list, since settings may have
    /// changed elsewhere in the meantime.
    /// </summary>
    public override void OnShown()
    {
        UpdatePadStatus();
        Rebuild();
        FillProfiles();
    }

    /// <summary>
    /// Writes the controller card's hint. It tries the richer SdlPad device list first and falls
    /// back to Gamepads.Detect when that list is null.
    /// </summary>
    private void UpdatePadStatus()
    {
        // While the game runs it holds the pad, so only the plain detection is
        // asked then.
        var richer = Ws.Game.Running ? null : SdlPad.Devices();
        // A null list, whether because the game is running or from Devices itself, goes to the
        // plain detection below.
        if (richer != null)
        {
            // An empty list means no pad at all, so it gets the connect hint plus a line on
            // supported pad kinds.
            if (richer.Count == 0)
            {
                SetHint(_padStatus, Localization.T("No controller connected. Plug one in or pair it over Bluetooth: it shows here right away. ") +
                    Localization.T("DualShock 4, DualSense, Xbox, Switch Pro and many generic pads work without extra tools."));
                return;
            }
            // Devices with the same name and support flag are shown once: two identical supported
            // pads make one line.
            richer = [.. richer.GroupBy(d => (d.Name, d.Supported)).Select(g => g.First())];
            // Supported pads show just their name; others get a note that the game has no button
            // layout for them.
            string Replied(SdlPad.Device d) => d.Supported
                ? "● " + d.Name
                : Localization.F($"● {d.Name}: connected, but the game has no button layout for it. Switch the pad to its XInput / PC mode if it has one, or use Steam Input");
            var names = richer.Select(Replied);
            // True when the device state changed within the last two minutes, which is read as the
            // pad answering presses.
            var sure = _padSeen is { } seen && DateTime.Now - seen < TimeSpan.FromMinutes(2);
            // The last line appears only when at least one pad is supported. With only unsupported
            // pads, the lines end after their notes.
            SetHint(_padStatus, string.Join("\n", names) + (richer.Any(d => d.Supported)
                ? sure
                    ? Localization.T("\nResponding: ready to play. The game uses the pad you press.")
                    : Localization.T("\nDetected. Wireless pads show here while only the receiver is plugged in: press any button to check the pad is on.")
                : ""));
            return;
        }
        // The plain detection also marks Bluetooth pads and says whether the game is using them.
        var pads = Gamepads.Detect();
        // Pads are joined on one line: for two pads, "● A   ● B (Bluetooth)", followed by
        // "Connected." on the next line.
        SetHint(_padStatus, pads.Count == 0
            ? Localization.T("No controller connected. Plug one in or pair it over Bluetooth: it shows here right away.")
            : "● " + string.Join("   ● ", pads.Select(p => p.Name + (p.Bluetooth ? Localization.T(" (Bluetooth)") : "")))
              + (Ws.Game.Running ? Localization.T("\nIn use by the game.") : Localization.T("\nConnected.")));
    }

    /// Which actions each input is already used by.
    private Dictionary<string, List<ControlDef>> Usage()
    {
        // The keys are compared without case, so two actions bound to "a" and "A" count as sharing
        // one input.
        var map = new Dictionary<string, List<ControlDef>>(StringComparer.OrdinalIgnoreCase);
        // Each action adds itself under every name it is bound to; Rebuild and Cell use the result
        // to spot sharing.
        foreach (var control in InputMap.Controls)
            foreach (var name in Bindings.Get(Ini, control))
            {
                if (!map.TryGetValue(name, out var list)) map[name] = list = [];
                list.Add(control);
            }
        return map;
    }

    /// <summary>
    /// Redraws the table from the stored bindings, then works out the conflict bar. Every change of
    /// binding, filter or PC controls setting goes through here.
    /// </summary>
    private void Rebuild()
    {
        // The table is rebuilt from scratch rather than updated in place.
        _table.Children.Clear();
        // Read once here and used to enable or disable every keyboard cell.
        var portControls = Ini.Get("pc_controls", "1") != "0";
        var usage = Usage();
        // Trimmed, so a filter of only spaces shows every action.
        var filter = _search.Text.Trim();
        // An empty element fills the header's fourth column, where the reset buttons go in the
        // rows below.
        _table.Children.Add(TableRow(
            Header(Localization.T("Action")),
            Header(Localization.T("Keyboard & mouse")),
            Header(Localization.T("Controller")),
            new FrameworkElement(), true));
        // GroupBy keeps the order in which groups first appear in InputMap.Controls, so the table
        // follows that order.
        foreach (var group in InputMap.Controls.GroupBy(c => c.Group))
        {
            var rows = group.Where(c => Matches(c, filter)).ToList();
            // A group with no matching action is skipped, heading included.
            if (rows.Count == 0) continue;
            var heading = Text(group.Key.ToUpperInvariant(), "StatLabel");
            heading.FontWeight = FontWeights.SemiBold;
            heading.Margin = new Thickness(4, 14, 0, 4);
            _table.Children.Add(heading);
            foreach (var control in rows)
            {
                var action = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                action.Children.Add(new TextBlock { Text = control.Label, FontSize = 13.5 });
                // The hint line appears only for actions that have one.
                if (control.Hint.Length > 0) action.Children.Add(Text(control.Hint, "Faint"));
                var def = control;
                // The reset button is hidden only when the keys are at their defaults and the
                // action has no controller input, or that input is at its default too.
                var reset = new Button
                {
                    Icon = Icon(SegoeFluentIcons.Reset),
                    Appearance = ControlAppearance.Transparent,
                    Padding = new Thickness(6),
                    ToolTip = Localization.F($"Back to the default ({Show(def.Default)})"),
                    VerticalAlignment = VerticalAlignment.Center,
                    // Keys and controller button both at their defaults: no button.
                    Visibility = Bindings.IsDefault(Ini, def) &&
                        (PadMap.InputFor(def) is not { } mapped || PadMap.IsDefault(Ini, mapped))
                        ? Visibility.Collapsed : Visibility.Visible,
                };
                // The controller button is reset first. Store then saves and redraws once for both
                // changes.
                reset.Click += (_, _) =>
                {
                    // The controller button goes back to its default too.
                    if (PadMap.InputFor(def) is { } mapped) PadMap.Reset(Ini, mapped);
                    // The default string is split the same way stored bindings are, so it is
                    // written back as a list of names.
                    Store(def, InputMap.Split(def.Default));
                };
                var cell = Cell(control, usage);
                // With PC controls off, the chips stay visible but cannot be clicked.
                cell.IsEnabled = portControls; // off: the keyboard layout follows the game below
                _table.Children.Add(TableRow(
                    action, cell, PadCell(control), reset));
            }
        }
        // Each input used by more than one action becomes text such as "F (Attack, Interact)": the
        // shown name, then every action using it.
        var shared = usage.Where(u => u.Value.Count > 1)
            .Select(u => InputMap.Display(u.Key) + " (" + string.Join(", ", u.Value.Select(c => c.Label)) + ")")
            .ToList();
        // Every bound name found in InputMap.Reserved adds that entry's text.
        var reserved = usage.Keys.Where(InputMap.Reserved.ContainsKey).Select(k => InputMap.Reserved[k]).ToList();
        var issues = new List<string>();
        if (shared.Count > 0)
            issues.Add(Localization.T("Used by more than one action: ") + string.Join("; ", shared));
        if (reserved.Count > 0)
            issues.Add(Localization.T("Also used by the port: ") + string.Join("; ", reserved));
        // When both kinds occur, the title says "Shared inputs" and the message still lists both
        // lines.
        _conflicts.IsOpen = issues.Count > 0;
        _conflicts.Title = shared.Count > 0 ? Localization.T("Shared inputs") : Localization.T("Reserved keys");
        _conflicts.Message = string.Join("\n", issues);
    }

    /// <summary>
    /// Turns a stored binding string into readable text: one that splits into two names reads "W,
    /// Up", and one that splits into nothing reads "not bound".
    /// </summary>
    private static string Show(string value)
    {
        var names = InputMap.Split(value);
        return names is { Count: > 0 } ? string.Join(", ", names.Select(InputMap.Display)) : Localization.T("not bound");
    }

    /// <summary>
    /// True for an empty filter. Otherwise, a case-insensitive substring of the label, the hint,
    /// the game's pad name, or any bound input's raw or shown name.
    /// </summary>
    private bool Matches(ControlDef control, string filter)
    {
        if (filter.Length == 0) return true;
        // Both helpers compare without case, so "shift" finds an action bound to Shift.
        bool Has(string s) => s.Contains(filter, StringComparison.OrdinalIgnoreCase);
        bool HasInput(string n) => Has(n) || Has(InputMap.Display(n));
        return Has(control.Label)
            || Has(control.Hint)
            || (control.Pad is not null && Has(control.Pad))
            || Bindings.Get(Ini, control).Any(HasInput);
    }

    private static TextBlock Header(string text)
    {
        var block = Text(text, "StatLabel");
        block.FontWeight = FontWeights.SemiBold;
        return block;
    }

    /// <summary>
    /// One table line in four columns: 240 px for the action, star widths of 1.6 and 1 for the
    /// keyboard and controller columns, and 40 px for the reset button. The keyboard column gets
    /// 1.6 of every 2.6 parts of the remaining width.
    /// </summary>
    private static Grid TableRow(FrameworkElement name, FrameworkElement keys, FrameworkElement pad,
        FrameworkElement action, bool header = false)
    {
        // Header rows get larger vertical margins and no minimum height; action rows are at least
        // 40 px tall.
        var grid = new Grid { Margin = new Thickness(0, header ? 4 : 1, 0, header ? 2 : 1), MinHeight = header ? 0 : 40 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        name.Margin = new Thickness(4, 0, 8, 0);
        Grid.SetColumn(keys, 1);
        Grid.SetColumn(pad, 2);
        Grid.SetColumn(action, 3);
        // The header label starts further in, to line up with the chips drawn inside the bare
        // buttons below.
        keys.Margin = new Thickness(header ? 10 : 4, 0, 4, 0);
        pad.Margin = new Thickness(10, 0, 0, 0);
        grid.Children.Add(name);
        grid.Children.Add(keys);
        grid.Children.Add(pad);
        grid.Children.Add(action);
        return grid;
    }

    /// The action's current bindings as chips, the add button, and a click that
    /// opens the capture dialog.
    private FrameworkElement Cell(ControlDef control, Dictionary<string, List<ControlDef>> usage)
    {
        // Read again from Ini, not taken from usage, so this cell lists the action's own inputs in
        // their stored order.
        var current = Bindings.Get(Ini, control);
        var panel = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var name in current)
        {
            // Other actions with the same input, with this one left out; the result is empty when
            // the name is missing from usage.
            var others = usage.TryGetValue(name, out var users) ? users.Where(c => c != control).ToList() : [];
            // The reserved text for this name, or null when the name is not reserved.
            var reserved = InputMap.Reserved.TryGetValue(name, out var meaning) ? meaning : null;
            var label = new TextBlock
            {
                Text = InputMap.Display(name),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
            // A mouse icon for mouse inputs and a keyboard icon for everything else.
            var kind = new SymbolIcon { Symbol = InputMap.IsMouse(name) ? SegoeFluentIcons.Mouse : SegoeFluentIcons.Keyboard, FontSize = 11, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center };
            kind.SetResourceReference(Page.ForegroundProperty, "TextFillColorTertiaryBrush");
            var remove = new System.Windows.Controls.Button
            {
                Content = new SymbolIcon { Symbol = SegoeFluentIcons.Dismiss, FontSize = 10 },
                Margin = new Thickness(6, 0, -3, 0),
                Padding = new Thickness(2),
                ToolTip = Localization.T("Remove"),
            };
            remove.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
            // The click is handled so it does not also bubble to the cell button and open the
            // capture dialog.
            remove.Click += (_, e) =>
            {
                e.Handled = true; // the chip, not the cell, handles this click
                // Every case-insensitive copy of this name is removed, and the rest are stored in
                // their order.
                Store(control, [.. Bindings.Get(Ini, control).Where(b => !b.Equals(name, StringComparison.OrdinalIgnoreCase))]);
            };
            var chip = new Border { Child = Row(kind, label, remove) };
            chip.SetResourceReference(FrameworkElement.StyleProperty, "Chip");
            // A chip that is shared or reserved gets a warning border and text, and a tooltip
            // naming the other actions, the reserved meaning, or both.
            if (others.Count > 0 || reserved != null)
            {
                chip.SetResourceReference(Border.BorderBrushProperty, "WarningTextBrush");
                label.SetResourceReference(TextBlock.ForegroundProperty, "WarningTextBrush");
                // Null lines are dropped, so the tooltip has one or two lines.
                chip.ToolTip = string.Join("\n",
                    new[]
                    {
                        others.Count > 0 ? Localization.T("Also bound to: ") + string.Join(", ", others.Select(c => c.Label)) : null,
                        reserved,
                    }.Where(t => t != null));
            }
            panel.Children.Add(chip);
        }
        // A second key, a mouse button or a combination for the same action: the
        // game follows whichever comes. Up to five per action.
        if (current.Count < 5)
        {
            // The add button opens the capture in add mode, so the new input joins the existing
            // ones instead of replacing them.
            var add = new System.Windows.Controls.Button
            {
                Content = new SymbolIcon { Symbol = SegoeFluentIcons.Add, FontSize = 11 },
                Margin = new Thickness(2, 0, 4, 0),
                Padding = new Thickness(4, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = Localization.T("Add another key, mouse button or combination (hold Ctrl, Shift or Alt)"),
            };
            add.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
            // Handled stops the click from bubbling to the outer cell button, which would open a
            // second, plain capture.
            add.Click += (_, e) => { e.Handled = true; BeginCapture(control, add: true); };
            panel.Children.Add(add);
        }
        // With no bindings, the cell still shows the + button, followed by an italic "Not bound".
        if (current.Count == 0)
        {
            var none = Text(Localization.T("Not bound"), "Faint");
            none.FontStyle = FontStyles.Italic;
            none.Margin = new Thickness(2, 0, 8, 0);
            none.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(none);
        }
        // A small accent dot marks an action whose keys differ from the default.
        if (!Bindings.IsDefault(Ini, control))
        {
            var dot = new Ellipse { Width = 5, Height = 5, Margin = new Thickness(6, 0, 0, 0), ToolTip = Localization.T("Changed from the default") };
            dot.SetResourceReference(Shape.FillProperty, "AccentTextFillColorPrimaryBrush");
            panel.Children.Add(dot);
        }

        // The whole cell is one bare button, so a click anywhere outside the chips' own buttons
        // opens a capture that replaces the bindings.
        var button = new System.Windows.Controls.Button
        {
            Content = panel,
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ToolTip = Localization.F($"Click to set a key or mouse input for {control.Label}. Right-click to unbind."),
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
        button.Click += (_, _) => BeginCapture(control);
        // Right-click stores an empty list, which unbinds every input of the action at once.
        button.MouseRightButtonUp += (_, e) =>
        {
            e.Handled = true;
            Store(control, []);
        };
        return button;
    }

    /// The controller column: the pad's button for this action as a button of its
    /// own. Click and press one.
    private FrameworkElement PadCell(ControlDef control)
    {
        // A null input means the action has no rebindable controller input; the cell then shows
        // fixed text.
        var input = PadMap.InputFor(control);
        if (input == null)
        {
            // The game's own pad name, or a dash when the action has none.
            var from = control.Pad ?? "—";
            // With the sticks swapped, name the stick that really does it.
            if (Ini.Flag("pad_swap_sticks"))
                from = from == "Left stick" ? Localization.T("Right stick")
                    : from == "Right stick" ? Localization.T("Left stick") : from;
            // The trailing underscore avoids the C# keyword `fixed`.
            var fixed_ = Text(from, "Faint");
            fixed_.VerticalAlignment = VerticalAlignment.Center;
            return fixed_;
        }
        // The first controller button bound to the input; an empty string means none.
        var shown = PadMap.First(Ini, input);
        var menu = PadMap.IsMenu(input);
        // The map input on a button that something else uses too is shown as "Hold …", since only
        // a long press opens the map then.
        var heldMap = PadMap.IsMap(input) && PadMap.MapButtonShared(Ini);
        // Null when nothing is bound, so the content falls back below.
        var label = shown.Length == 0 ? null
            : heldMap ? Localization.F($"Hold {PadMap.Label(shown)}")
            : PadMap.Label(shown);
        var button = new Button
        {
            Content = label ?? (input is "ping" or "gather" ? control.Pad : menu ? Localization.T("As in the world") : Localization.T("Not bound")),
            Icon = Icon(SegoeFluentIcons.GameConsole),
            Padding = new Thickness(8, 3, 10, 3),
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = input == "ping"
                ? Localization.T("A controller button of its own for Ping (Touchpad + R3 always works too). Click, then press a button on the pad.")
                : input == "gather"
                ? Localization.T("A controller button of its own for Gather the party (Touchpad + L3 always works too). Click, then press a button on the pad.")
                : PadMap.IsMap(input)
                ? Localization.T("The controller button for the map. On a button the game uses too (Options by default), hold it: a tap still does the game's action. On a button of its own, a press opens the map. Click, then press a button on the pad; the undo arrow puts it back on Options.")
                : menu
                ? Localization.T("The controller button that does this in the game's menus, whatever it does in the world (Circle moved to L2 for sprinting still goes back here). Not set: menus use the buttons as in the world. Click, then press a button on the pad.")
                : Localization.F($"The controller button for this action (the game's {control.Pad}). Click, then press a button on the pad."),
        };
        // Semi-bold marks a controller button changed from its default, like the dot in the key
        // cell.
        if (!PadMap.IsDefault(Ini, input)) button.FontWeight = FontWeights.SemiBold;
        button.Click += (_, _) => BeginPadCapture(control, input);
        return button;
    }

    /// <summary>
    /// Replaces all of an action's inputs with `names`, then saves and redraws through Changed.
    /// </summary>
    private void Store(ControlDef control, List<string> names)
    {
        Bindings.Set(Ini, control, names);
        Changed();
    }

    /// A binding changed: save, redraw the table, and account for a profile that
    /// no longer matches.
    private void Changed()
    {
        Ws.SaveSoon();
        Rebuild();
        FillProfiles();
    }

    /// Opens the capture dialog for a key, a click or a wheel turn.
    private void BeginCapture(ControlDef control, bool add = false)
    {
        // Setting _target marks a keyboard and mouse capture; the key handlers and the capture box
        // check it.
        _target = control;
        _padInput = null;           // the keyboard & mouse path, not the controller
        _addMode = add;
        // Clears any modifier left pending from an earlier capture.
        _pendingModifier = null;
        _captureTitle.Text = (add ? Localization.F($"Add an input to {control.Label}") : Localization.F($"Bind {control.Label}"));
        _captureHelp.Text = Localization.T("Press a key or a combination (hold Ctrl, Shift or Alt, then a key or click), or click / scroll inside the box. Esc cancels.");
        _captureBoxText.Text = Localization.T("Click or scroll here");
        // The controller quick buttons are hidden, since keys and clicks are being captured.
        _padChoices.Visibility = Visibility.Collapsed;
        _captureFeedback.Text = "";
        // Focus moves to the overlay so the control that was clicked no longer receives keys; the
        // page's preview handlers see them first.
        _overlay.Visibility = Visibility.Visible;
        _overlay.Focus();
        Keyboard.Focus(_overlay);
    }

    /// <summary>
    /// Closes the dialog and clears every capture field, whichever kind was open. Commit and
    /// CommitPad call this before they write.
    /// </summary>
    private void EndCapture()
    {
        _overlay.Visibility = Visibility.Collapsed;
        _target = null;
        _addMode = false;
        _pendingModifier = null;
        _padInput = null;
        _padControl = null;
        // Stopping a timer that is not running does nothing, so this is safe after a key capture.
        _padTimer.Stop();
    }

    /// Ask for the controller button of `input`, from the press itself rather
    /// than from a list of names.
    private void BeginPadCapture(ControlDef control, string input)
    {
        // Clearing _target makes the click and wheel handlers, and Commit, ignore this capture.
        _target = null;
        _padControl = control;
        _padInput = input;
        _captureTitle.Text = Localization.F($"Controller button for {control.Label}");
        // Listening only makes sense with no game holding the pad.
        var live = !Ws.Game.Running && SdlPad.Available;
        _captureHelp.Text = live
            ? Localization.T("Press the button on your controller, or pick one below. Esc cancels. A button another action uses swaps over.")
            : Ws.Game.Running ? Localization.T("Pick a button below (pressing one works while the game is closed).")
            : Localization.T("Pick a button below.");
        _captureBoxText.Text = live ? Localization.T("Waiting for a button…") : Localization.T("Controller input is not available right now");
        _padChoices.Visibility = Visibility.Visible;
        _captureFeedback.Text = "";
        _overlay.Visibility = Visibility.Visible;
        _overlay.Focus();
        Keyboard.Focus(_overlay);
        if (live)
        {
            // Buttons already held when listening starts do not count.
            _padHeld = SdlPad.Held();
            _padTimer.Start();
        }
    }

    /// One tick of the listening: report the first button newly pressed.
    private void PollPad()
    {
        // The timer stops when the capture has ended or a game has started, since the game then
        // holds the pad.
        if (_padInput == null || Ws.Game.Running) { _padTimer.Stop(); return; }
        var held = SdlPad.Held();
        // When the last poll saw {A} and this one sees {A, B}, B is committed. A release followed
        // by a new press also counts.
        var first = held.Except(_padHeld).FirstOrDefault();
        // Updated before committing, so a released button can be pressed again and count.
        _padHeld = held;
        if (first != null) CommitPad(first);
    }

    /// Bind `button` to the open controller action. A button another one uses
    /// takes over in PadMap.Assign.
    private void CommitPad(string button)
    {
        // Guards against a late timer tick or quick-button click after the capture has closed.
        if (_padInput == null || _padControl == null) return;
        var input = _padInput;
        var control = _padControl;
        // EndCapture clears both fields, so the input and the action are copied to locals before
        // it runs.
        EndCapture();
        PadMap.Assign(Ini, input, button);
        Changed();
        // An empty button name, from Unbind, is logged as "nothing".
        Ws.Log(Localization.F($"Controller: {control.Label} on {(button.Length > 0 ? PadMap.Label(button) : "nothing")}."), LogLevel.Step);
    }

    /// `name` is a friendly key name, or null to unbind the action.
    private void Commit(string? name)
    {
        // Does nothing when no key capture is open, for example for a wheel turn during a
        // controller capture.
        if (_target == null) return;
        var control = _target;
        EndCapture();
        // Null clears every input; add mode appends through Bindings.Add; otherwise
        // Bindings.Assign is used.
        if (name == null)
            Bindings.Set(Ini, control, []);
        else if (_addMode)
            Bindings.Add(Ini, control, name);
        else
            Bindings.Assign(Ini, control, name);
        Changed();
        // The logged text is read back from Ini, so it shows what was actually stored.
        Ws.Log(control.Label + ": " + Show(InputMap.Join(Bindings.Get(Ini, control))), LogLevel.Step);
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Outside a capture, keys pass through to the page as usual.
        if (_target == null && _padInput == null) return;
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // is read as F with Alt held.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // During a controller capture every key is swallowed, and only Esc does something.
        if (_padInput != null)
        {
            // Only Esc counts on the keyboard here: it cancels.
            if (key == Key.Escape) EndCapture();
            return;
        }
        // Esc cancels only when pressed alone; with a modifier held, such as Shift+Esc, it goes on
        // to be bound.
        if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            EndCapture();
            return;
        }
        // A key with no name for the game leaves the dialog open with a message in the feedback
        // line.
        if (InputMap.SdlKeyName(key) is not { } name)
        {
            _captureFeedback.Text = Localization.F($"{key} cannot be bound; try another key.");
            return;
        }
        // A lone modifier is held back: the press is usually part of a combination
        // (Ctrl+K, Shift+wheel), and the bare name is kept for when it is let go alone.
        if (InputMap.IsModifierKey(key))
        {
            // Only the latest modifier is kept; the ones held with a later key are read from the
            // keyboard by WithHeldModifiers.
            _pendingModifier = name;
            _captureFeedback.Text = Localization.F($"{InputMap.Display(name)} + … : press a key or click, or let go to bind {InputMap.Display(name)} alone.");
            return;
        }
        // A non-modifier key commits with whatever modifiers are held at that moment: Ctrl held
        // and K gives the combination.
        Commit(WithHeldModifiers(name));
    }

    /// <summary>
    /// Binds a modifier alone. Pressing Ctrl and letting go commits Ctrl. If a key or click came in
    /// between, Commit has already cleared _target, so this returns.
    /// </summary>
    private void Page_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (_target == null || _pendingModifier == null) return;
        e.Handled = true;
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Only the release of the same modifier that is pending commits; releasing another key
        // does nothing.
        if (InputMap.SdlKeyName(key) == _pendingModifier) Commit(_pendingModifier);
    }

    /// The modifiers held right now, on top of `name`: the combination the game
    /// will see. Holding Shift and clicking, or Ctrl and turning the wheel, is a
    /// combination.
    private static string WithHeldModifiers(string name) => InputMap.WithModifiers(name,
        Keyboard.Modifiers.HasFlag(ModifierKeys.Control),
        Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
        Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));

    // --- Profiles. -------------------------------------------------------------

    /// Two binding sets match when every action has the same inputs in the same
    /// order, whatever their case; a missing action counts as its default.
    private static bool SameBindings(Dictionary<string, string> a, Dictionary<string, string> b) =>
        InputMap.Controls.All(c =>
        {
            // A missing entry falls back to the default. Against a default of "W, Up", an empty
            // map and one storing "w, up" compare equal, while "Up, W" does not, because order
            // counts.
            var one = InputMap.Split(a.TryGetValue(c.Name, out var va) ? va : c.Default);
            var other = InputMap.Split(b.TryGetValue(c.Name, out var vb) ? vb : c.Default);
            // Counts are checked first, so Zip never silently drops extra inputs on one side.
            return one.Count == other.Count &&
                one.Zip(other).All(p => p.First.Equals(p.Second, StringComparison.OrdinalIgnoreCase));
        });

    /// The profile whose bindings match what is set now, if one does.
    private ControlProfiles.Profile? Matching()
    {
        // Compared against what Ini holds now.
        var current = ControlProfiles.Current(Ini);
        // The chosen one first, which also tells two built-ins with equal bindings apart.
        var chosen = S.Str("controls_profile");
        // With two built-ins of equal bindings, the name stored in controls_profile picks between
        // them; otherwise the first match in _profiles wins.
        return _profiles.FirstOrDefault(p => p.Name == chosen && SameBindings(p.Bindings, current))
            ?? _profiles.FirstOrDefault(p => SameBindings(p.Bindings, current));
    }

    /// <summary>
    /// Reloads the profiles and sets the combo box to the one matching the current bindings. A
    /// "Custom" item is added only when none matches.
    /// </summary>
    private void FillProfiles()
    {
        // Set for the whole refill, so selection events raised here do not apply anything.
        _fillingProfiles = true;
        _profiles = ControlProfiles.All();
        _profileBox.Items.Clear();
        var match = Matching();
        // The Custom item carries a null Tag, which is how the selection below finds it.
        if (match == null) _profileBox.Items.Add(new ComboBoxItem
        {
            Content = Localization.T("Custom (not saved)"), Tag = null,
        });
        foreach (var profile in _profiles)
            _profileBox.Items.Add(new ComboBoxItem
            {
                Content = profile.BuiltIn ? Localization.F($"{profile.Name} (built in)") : profile.Name,
                Tag = profile,
            });
        // ReferenceEquals with a null match selects the Custom item; otherwise it selects the
        // match's own item, which comes from _profiles. First always finds an item.
        _profileBox.SelectedItem = _profileBox.Items.OfType<ComboBoxItem>().First(i => ReferenceEquals(i.Tag, match));
        // The hint joins the description and "by author" with a dot, leaving out any part that is
        // empty.
        SetHint(_profileHint, match == null
            ? Localization.T("Your current bindings are not saved in a profile. Use Save as… to keep them")
            : string.Join("  ·  ", new[] { match.Description, match.Author.Length > 0 ? Localization.T("by ") + match.Author : "" }.Where(t => t.Length > 0)));
        // Only a saved, non-built-in match can be deleted.
        _deleteProfile.IsEnabled = match is { BuiltIn: false };
        _fillingProfiles = false;
    }

    private void ProfileChosen()
    {
        // Ignored during a refill, and for the Custom item, whose Tag is not a profile.
        if (_fillingProfiles || _profileBox.SelectedItem is not ComboBoxItem { Tag: ControlProfiles.Profile profile }) return;
        // A confirmation is asked only when the current bindings match no profile, since only then
        // would they be lost.
        if (Matching() == null && !Prompt.Confirm(
            Localization.T("Replace your bindings?"),
            Localization.F($"Your current bindings are not saved in a profile. Using \"{profile.Name}\" replaces them."),
            Localization.T("Use profile")))
        {
            // Refilling puts the selection back on Custom after the user declines.
            FillProfiles();
            return;
        }
        // Applies the profile's bindings and records the choice; Changed then saves and reselects.
        ControlProfiles.Apply(S, Ini, profile);
        Ws.Log(Localization.F($"Control profile: {profile.Name}"), LogLevel.Step);
        Changed();
    }

    /// <summary>
    /// The current bindings as a profile. It keeps the match's name, author and description when
    /// one matches, else the last chosen name or "My controls" with the saved author.
    /// </summary>
    private ControlProfiles.Profile CurrentAsProfile()
    {
        var match = Matching();
        return new ControlProfiles.Profile(
            match?.Name ?? (S.Str("controls_profile") is { Length: > 0 } chosen ? chosen : Localization.T("My controls")),
            match?.Author ?? S.Str("profile_author"),
            match?.Description ?? "",
            ControlProfiles.Current(Ini),
            Pad: PadMap.Current(Ini));
    }

    private void SaveProfile()
    {
        // Used only to prefill the dialog. The bindings saved are read again below.
        var current = CurrentAsProfile();
        var answers = Prompt.Ask(Localization.T("Save profile"),
            Localization.T("Saves your current bindings so you can switch back to them or share them."),
            new Prompt.Field(Localization.T("Name"), current.BuiltIn ? "" : current.Name, Localization.T("My controls")),
            new Prompt.Field(Localization.T("Author"), S.Str("profile_author"), Localization.T("Optional")),
            new Prompt.Field(Localization.T("Description"), current.Description, Localization.T("What the layout is good for (optional)"), true));
        if (answers == null) return;
        var name = answers[0].Trim();
        // A blank name falls back to "My controls".
        if (name.Length == 0) name = Localization.T("My controls");
        // Names of built-ins are refused case-insensitively, so "default" is refused when a
        // built-in is called "Default".
        if (ControlProfiles.BuiltIns.Any(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            Prompt.Tell(Localization.T("Choose another name"), Localization.F($"\"{name}\" is a built-in profile."));
            return;
        }
        // Only a user profile of the same name asks before being replaced.
        if (_profiles.Any(p => !p.BuiltIn && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) &&
            !Prompt.Confirm(Localization.T("Replace the profile?"), Localization.F($"A profile called \"{name}\" already exists."),
                Localization.T("Replace")))
            return;
        // The author is remembered for the next save, even if the save below fails.
        S.Set("profile_author", answers[1].Trim());
        // Saved with the bindings exactly as they stand, without touching the game's
        // own keys file: a save must not move what the game does.
        var profile = new ControlProfiles.Profile(name, answers[1].Trim(), answers[2].Trim(),
            ControlProfiles.Current(Ini), Pad: PadMap.Current(Ini));
        try
        {
            ControlProfiles.Save(profile);
            // Recording the name lets Matching prefer this profile when another has the same
            // bindings.
            S.Set("controls_profile", name);
            Ws.SaveSoon();
            Ws.Log(Localization.F($"Saved control profile \"{name}\"."), LogLevel.Good);
        }
        catch (Exception e) { Ws.Log(Localization.T("Could not save the profile: ") + e.Message, LogLevel.Bad); }
        FillProfiles();
    }

    private void DeleteProfile()
    {
        // A built-in profile, or the Custom item, is never deleted.
        if (_profileBox.SelectedItem is not ComboBoxItem { Tag: ControlProfiles.Profile profile } || profile.BuiltIn) return;
        if (!Prompt.Confirm(
            Localization.T("Delete the profile?"),
            Localization.F($"\"{profile.Name}\" is removed from this PC. Your current bindings stay as they are."),
            Localization.T("Delete"))) return;
        try
        {
            ControlProfiles.Delete(profile);
            Ws.Log(Localization.F($"Deleted control profile \"{profile.Name}\"."), LogLevel.Step);
        }
        catch (Exception e) { Ws.Log(Localization.T("Could not delete the profile: ") + e.Message, LogLevel.Bad); }
        // Refilled either way; the bindings themselves are untouched, so the combo box falls back
        // to Custom or another match.
        FillProfiles();
    }

    private void CopyProfile()
    {
        // ClipboardText.Set reports failure by returning false, and the log line says so.
        if (ClipboardText.Set(ControlProfiles.ToJson(CurrentAsProfile()))) Ws.Log(
            Localization.T("Profile JSON copied. Paste it on any paste site and share the link."), LogLevel.Good);
        else Ws.Log(Localization.T("Could not copy: another program is using the clipboard. Try again."), LogLevel.Warn);
    }

    private void ExportProfile()
    {
        var profile = CurrentAsProfile();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Localization.T("Export control profile"),
            FileName = profile.Name + ".json",
            Filter = Localization.T("Control profile|*.json"),
        };
        // A cancelled dialog returns without writing.
        if (dialog.ShowDialog() != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, ControlProfiles.ToJson(profile));
            Ws.Log(Localization.T("Profile exported: ") + dialog.FileName, LogLevel.Good);
        }
        catch (Exception e) { Ws.Log(Localization.T("Could not export the profile: ") + e.Message, LogLevel.Bad); }
    }

    private void ImportFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localization.T("Import control profile"),
            Filter = Localization.T("Control profile|*.json|All files|*.*"),
        };
        if (dialog.ShowDialog() != true) return;
        // A file that cannot be read or parsed shows its error in a dialog; nothing is applied.
        try { Offer(ControlProfiles.Parse(File.ReadAllText(dialog.FileName))); }
        catch (Exception e) { Prompt.Tell(Localization.T("Could not import"), e.Message); }
    }

    private async Task ImportLinkAsync()
    {
        var answers = Prompt.Ask(Localization.T("Import from a link"),
            Localization.T("Paste a link to a shared profile: a Pastebin, GitHub Gist or file, Rentry, hastebin, paste.rs, pastes.dev or dpaste link, ") +
            Localization.T("or any link that shows the raw JSON."),
            new Prompt.Field(Localization.T("Link"), placeholder: "https://pastebin.com/…"));
        // A cancelled dialog or an empty link returns without downloading.
        if (answers == null || answers[0].Trim().Length == 0) return;
        try
        {
            Ws.Log(Localization.T("Downloading the profile…"), LogLevel.Step);
            // The await resumes on the UI thread, so Offer can open dialogs and change the page.
            Offer(await ControlProfiles.DownloadAsync(answers[0]));
        }
        catch (Exception e)
        {
            // A FormatException message is shown as is; other failures show the innermost
            // exception's message after a general line.
            Prompt.Tell(Localization.T("Could not import"),
                e is FormatException ? e.Message : Localization.T("The link could not be read: ") + e.GetBaseException().Message);
        }
    }

    /// The profile on offer, shown against the bindings in place, before anything is
    /// replaced and saved to disk.
    private void Offer(ControlProfiles.Parsed parsed)
    {
        // The parsed profile, with any notes from parsing kept separately in parsed.Notes.
        var profile = parsed.Profile;
        var current = ControlProfiles.Current(Ini);
        // Each action is compared alone, through single-entry maps. The incoming side falls back
        // to the default for an action the profile leaves out.
        var changes = InputMap.Controls
            .Where(c => !SameBindings(
                new Dictionary<string, string> { [c.Name] = profile.Bindings.GetValueOrDefault(c.Name, c.Default) },
                new Dictionary<string, string> { [c.Name] = current[c.Name] }))
            .Select(c => "  " + c.Label + ": " + Show(profile.Bindings.GetValueOrDefault(c.Name, c.Default)))
            .ToList();
        var parts = new List<string>();
        if (profile.Author.Length > 0) parts.Add(Localization.T("by ") + profile.Author);
        if (profile.Description.Length > 0) parts.Add(profile.Description);
        // At most twelve changed actions are listed, and "…" marks any more.
        parts.Add(changes.Count == 0
            ? Localization.T("It is the same as your current bindings.")
            : Localization.F($"Changes {changes.Count} of {InputMap.Controls.Length} actions:\n") + string.Join("\n", changes.Take(12)) +
              (changes.Count > 12 ? "\n  …" : ""));
        // At most six parse notes are shown.
        if (parsed.Notes.Count > 0) parts.Add(Localization.T("Notes:\n  ") + string.Join("\n  ", parsed.Notes.Take(6)));
        if (!Prompt.Confirm(Localization.F($"Import \"{profile.Name}\"?"), string.Join("\n\n", parts), Localization.T("Save and use"))) return;

        // Keep a local profile of the same name rather than overwriting it.
        var name = profile.Name;
        // The name gets a number until no loaded profile uses it, whatever the case: "Wide"
        // becomes "Wide (2)", or "Wide (3)" when that exists too. Built-ins count as well.
        for (var n = 2; _profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"{profile.Name} ({n})";
        // A `with` copy carries the new name and keeps everything else.
        profile = profile with { Name = name };
        // A failed save is logged, and the profile is still applied below.
        try { ControlProfiles.Save(profile); }
        catch (Exception e) { Ws.Log(Localization.T("Could not save the imported profile: ") + e.Message, LogLevel.Bad); }
        ControlProfiles.Apply(S, Ini, profile);
        Ws.Log(Localization.F($"Imported control profile \"{name}\"."), LogLevel.Good);
        // Changed saves, redraws and selects the imported profile, since it now matches.
        Changed();
    }
}
