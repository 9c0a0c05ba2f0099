/*
 * Builds the launcher's engine page in its constructor. The page has a card that sums up changed
 * engine switches, the engine folder and launch method, experimental feature toggles, one section
 * per engine switch group, diagnostics toggles and a notice text. The rows built here read their
 * value from the shared settings (S or Ini) and write changes back, and engine switch rows call
 * ShowChanged so the summary card stays current. Each engine switch row also registers an action
 * in _resets, which ResetAll runs after the settings are reset. The preset control and the feature
 * toggles follow each other through SyncFeatures and SyncPreset, and the folder hint follows
 * Ws.PortChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBlock = System.Windows.Controls.TextBlock;

// The engine page: where the engine is, how the game starts, and every engine switch. Only the
// switches that are changed are passed to the game. It also holds the diagnostics switches.
namespace BloodborneLauncher.Views
{
    /// <summary>
    /// Sealed page whose rows are all created once in the constructor; later updates only change
    /// hints, visibility and control values.
    /// </summary>
    public sealed class EnginePage : LauncherPage
    {
        /// <summary>
        /// Text inside the changed-switches card, assigned through the out parameter of the first
        /// card; ShowChanged does nothing while it is still null.
        /// </summary>
        private readonly TextBlock _changedHint;
        /// <summary>
        /// The control ComboRow returned for the preset; SyncPreset checks whether it is a
        /// Segmented or a ComboBox to select the matching entry.
        /// </summary>
        private readonly FrameworkElement _enginePreset;
        private readonly TextBlock _portHint;
        /// <summary>
        /// SyncPreset sets this while it moves the preset control, so a selection event that leads
        /// back into SyncPreset returns at once instead of recursing.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// One action per engine switch row that puts its default back into the control; ResetAll
        /// needs them because EngineSwitches.ResetAll changes only the stored settings, not the
        /// controls already showing the old values.
        /// </summary>
        private readonly List<Action> _resets = new();
        /// <summary>
        /// Feature toggles keyed by their setting key, so SyncFeatures can re-read each one from S
        /// after a preset has rewritten those keys.
        /// </summary>
        private readonly Dictionary<string, ToggleSwitch> _features = new();
        /// <summary>
        /// Holds the Command and Arguments rows; ShowMethod shows the panel only when
        /// GameRunner.Custom(S) is true.
        /// </summary>
        private readonly StackPanel _customRows = new();

        public EnginePage()
            : base(Localization.T("Engine"), Localization.T("Where the engine is, how the game starts, and every engine option in one place."))
        {
            // The tooltip is built from two translated pieces joined together, so each piece is
            // looked up on its own.
            var note = Text(Localization.T("Each switch stays at the engine's default until you change it. Only changed ones are used."), "Faint");
            note.ToolTip = Localization.T("Only the switches you change are passed to the game, when it starts; a start in safe mode (after a crash) ")
                + Localization.T("leaves them out. Diagnostics › Extra variables (at the bottom) is there for anything not listed, and wins over these.");
            Body.Children.Add(note);

            // Created before any switch row so that _changedHint exists by the time ShowChanged
            // first fills it.
            Add(Card(Wpf.Ui.Controls.SymbolRegular.Settings16, Localization.T("Changed switches"),
                Localization.T("Every switch on this page that is not at its default"),
                SmallButton(Localization.T("Reset all"), Wpf.Ui.Controls.SymbolRegular.ArrowReset16,
                    (_, _) => ResetAll(), ControlAppearance.Secondary),
                out _changedHint));

            Group(Localization.T("Launch"));
            // The engine folder card takes its hint text from _portHint, which ShowPort fills in.
            Add(Card(Wpf.Ui.Controls.SymbolRegular.FolderOpen16, Localization.T("Engine folder"), "",
                Row(SmallButton(Localization.T("Browse"), Wpf.Ui.Controls.SymbolRegular.Folder16, (_, _) => ChoosePort(), ControlAppearance.Secondary),
                    IconButton(Wpf.Ui.Controls.SymbolRegular.Open16, Localization.T("Open in Explorer"), (_, _) => Paths.OpenFolder(Paths.PortDir)),
                    IconButton(Wpf.Ui.Controls.SymbolRegular.ArrowReset16, Localization.T("Detect automatically"), (_, _) =>
                    {
                        // An empty port_dir is what this button stores; Ws.ResolvePort then
                        // settles the folder, and the settings are saved before the hint is
                        // redrawn with the result.
                        Ws.Settings.Set("port_dir", "");
                        Ws.ResolvePort();
                        Ws.SaveSoon();
                        ShowPort();
                    })), out _portHint));

            // Changing the method re-runs ShowMethod right away, so the custom command rows appear
            // or hide with the choice.
            SettingCombo(Wpf.Ui.Controls.SymbolRegular.Games16, Localization.T("Start the game with"), null,
                Choices.LaunchMethods, "launch_method", changed: () => { ShowMethod(); Ws.SaveSoon(); });
            TextRow(Wpf.Ui.Controls.SymbolRegular.Code16, Localization.T("Command"),
                Localization.T("A program to run instead of Bloodborne.exe --run, with the settings as environment variables"), "C:\\path\\to\\game.exe",
                () => S.Str("custom_command"), v => S.Set("custom_command", v), _customRows);
            TextRow(Wpf.Ui.Controls.SymbolRegular.LineHorizontal1Arrow36, Localization.T("Arguments"), null,
                Localization.T("Optional"), () => S.Str("custom_args"), v => S.Set("custom_args", v), _customRows);
            Body.Children.Add(_customRows);

            Group(Localization.T("Engine features"));
            // The getter derives the shown preset from the current settings, and the setter lets
            // EnginePreset.Apply rewrite them; SyncFeatures then moves the feature toggles to the
            // values the preset wrote.
            _enginePreset = ComboRow(Wpf.Ui.Controls.SymbolRegular.StarLine20, Localization.T("Engine preset"),
                Localization.T("New is the current engine. Legacy runs it the way 0.9.33 did: try it if the game crashes or draws something wrong"),
                EnginePreset.Choices,
                () => EnginePreset.Current(S),
                v => EnginePreset.Apply(S, v), changed: SyncFeatures);
            // Every row below up to the switch groups passes exp as its target panel, so they all
            // sit in this collapsible section.
            var exp = Advanced(Localization.T("Experimental engine features"));
            // Stored in Ini rather than S. An absent key reads as "0", so this toggle is off until
            // the user turns it on, and toggling writes "1" or "0".
            ToggleRow(Wpf.Ui.Controls.SymbolRegular.ImageStack20, Localization.T("Background save writes (experimental)"),
                Localization.T("May reduce the freezes of a few seconds some guests see when the game saves. Closing a save file "
                    + "hands the flush to disk and the rename to a background thread, so a slow or synced save folder cannot "
                    + "freeze the game for seconds. Experimental. Restart required."),
                () => Ini.Get("save_commit_async", "0") == "1", v => Ini.Set("save_commit_async", v ? "1" : "0"), exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Code16, Localization.T("Legacy shader compiler"),
                Localization.T("Off by default: the native compiler reads constant data through the GPU's constant cache. "
                    + "On compiles the game's shaders the way 0.9.33 did: try it if something draws wrong. "
                    + "Switching recompiles every shader once"), "legacy_shaders", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.ArrowCounterclockwise24, Localization.T("VRAM cleanup"),
                Localization.T("Frees video memory held by textures the GPU drew, so long sessions don't fill up VRAM and slow down. Recommended: on"),
                "exp_vram_cleanup", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.ArrowTrendingCheckmark24, Localization.T("Recover from full VRAM"),
                Localization.T("When the game needs more video memory than the card has, moves buffer data out of VRAM until it fits again, so the frame rate can recover. For cards with 8 GB or less. Recommended: on"),
                "exp_vram_over_budget", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Image24, Localization.T("Keep GPU-drawn textures"),
                Localization.T("When video memory runs short, keeps textures the GPU drew instead of dropping them, so they don't come back garbled. Recommended: on"),
                "exp_keep_gpu_textures", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Timer24, Localization.T("Precise frame pacing"),
                Localization.T("A high-resolution timer and even spacing between frames: steadier frame times and less VRR flicker. Uses a little CPU. On by default"),
                "exp_frame_pacing", exp);
            // Built with Feature instead of SettingToggle: the toggle is recorded in _features and
            // calls SyncPreset on change, so the preset control shows which preset the feature mix
            // now matches. Only three rows are built this way.
            Feature(Wpf.Ui.Controls.SymbolRegular.ImageStack20, Localization.T("Use more VRAM for textures"),
                Localization.T("Keeps textures in video memory up to 80% of the card instead of about 40%, so they aren't thrown out and loaded again (the cause of most stutters on 8 GB cards)"),
                "exp_vram_budget", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.TimelinePlay24, Localization.T("Graphics threads first"),
                Localization.T("Runs the engine's graphics threads at a higher CPU priority than the game's other threads, so a frame isn't held up behind them. On by default"),
                "exp_thread_priority", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.TopSpeed24, Localization.T("Shorter sleep spin"),
                Localization.T("The game's many short sleeps busy-wait only as long as the timer needs (about 0.2–0.4 ms instead of 0.6 ms), leaving that CPU time to the graphics threads. On by default"),
                "exp_sleep_spin", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.WindowApps16, Localization.T("Background shader compiling"),
                Localization.T("New shaders compile on helper threads instead of freezing the frame: much shorter hitches when you reach a new area. On by default"),
                "exp_async_pipelines", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.ImageSparkle16, Localization.T("Occlusion culling"),
                Localization.T("Off by default. The game skips objects hidden behind walls: higher FPS in dense areas, but objects and floors can appear late or flicker"),
                "exp_occlusion", exp);
            Feature(Wpf.Ui.Controls.SymbolRegular.FlashFlow24, Localization.T("Faster draw thread"),
                Localization.T("Remembers texture and sampler lookups and hands the end of each frame to the draw thread: higher FPS in busy areas. New: turn it off if the game hangs or crashes"),
                "exp_fast_draws", exp);
            Feature(Wpf.Ui.Controls.SymbolRegular.FlashOff16, Localization.T("No shader freezes"),
                Localization.T("While a new shader compiles, the objects that need it appear a moment later instead of the game freezing. New: turn it off if something stays missing"),
                "exp_compile_skip", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.DesktopPulse16, Localization.T("Fast loading"),
                Localization.T("Loading screens run at 30 FPS: fewer frames leave the CPU to the loading work itself. Not before cutscenes. On by default"),
                "exp_fast_loading", exp);
            // The conversion card is only built when ZstdFiles.Supported is true; otherwise the
            // page has no zstd controls at all.
            if (ZstdFiles.Supported)
                ZstdRows(exp);
            // Here an absent Ini key reads as "1", so the toggle starts on, unlike
            // save_commit_async above.
            ToggleRow(Wpf.Ui.Controls.SymbolRegular.VideoSpeed24, Localization.T("Faster fades around loading screens"),
                Localization.T("Map load fades run twice as fast, so loading screens start and end sooner. On by default"),
                () => Ini.Get("fast_fades", "1") == "1", v => Ini.Set("fast_fades", v ? "1" : "0"), exp);
            ToggleRow(Wpf.Ui.Controls.SymbolRegular.TimelinePlay24, Localization.T("More loading threads"),
                Localization.T("On a PC with 6 or more CPU threads the game loads its files on 4 helper threads instead of 3. On by default"),
                () => Ini.Get("load_workers", "1") == "1", v => Ini.Set("load_workers", v ? "1" : "0"), exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.VideoSpeed24, Localization.T("Fewer memory write checks"),
                Localization.T("Memory the game rewrites before almost every use is no longer watched for changes, saving up to about 2 ms a frame in busy areas. On by default"),
                "exp_hot_pages", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.ImageStack20, Localization.T("PC memory model"),
                Localization.T("The GPU reads the game's memory where it is instead of copies, so far less memory is watched and copied: more of the CPU and GPU used. On by default; turn it off if textures look wrong or the game stutters"),
                "exp_guest_in_place", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Code16, Localization.T("Native draw calls"),
                Localization.T("The game's draw calls reach the engine directly instead of as console GPU commands it decodes again. On by default; turn it off if something stops drawing"),
                "exp_native_calls", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Wrench16, Localization.T("Effect trail crash fix"),
                Localization.T("For crashes while drawing effect trails on newer Intel CPUs (Witch of Hemwick, for example): stops the crash, and that kind of trail is not drawn. Off by default"),
                "exp_sfx_workaround", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.CameraEdit24, Localization.T("Camera easing for high FPS"),
                Localization.T("With the FPS++ follow camera only: its eases converted for 60 FPS and above. Off by default"),
                "exp_camera_easing", exp);
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.ImageMultiple24, Localization.T("Sharper motion (FSR 4)"),
                Localization.T("Uses FSR 4's balanced model at Performance and Ultra Performance: fewer trails behind "
                    + "moving characters, a little more GPU time"), "fsr4_balanced", exp);

            // Sections follow the order of EngineSwitches.Groups, and a group with no switch in
            // EngineSwitches.All gets no heading. Within each section the launcher rows come
            // first, then that group's engine switches.
            foreach (var group in EngineSwitches.Groups.Where(g =>
                EngineSwitches.All.Any(x => x.Group == g)))
            {
                Group(Localization.T(group));
                LauncherRows(group);
                foreach (var item in EngineSwitches.All.Where(x => x.Group == group))
                    AddSwitch(item);
            }

            // The diagnostics toggles pass no target panel, so they go to the page body instead of
            // the experimental section.
            Group(Localization.T("Diagnostics"));
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Bug16, Localization.T("Boss log (stuck or ignoring bosses)"),
                Localization.T("Logs a boss's position, animation, health and the nearest player every 10 s while a boss bar is up, "
                    + "for reports of a boss that stands still or ignores a player in a party. The \"may be stuck\" line is always logged."),
                "boss_log");
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Bug16, Localization.T("Party frame cost log (freezes in a party)"),
                Localization.T("For reports of freezes or stutter in a party: every 10 s, how long the party code took per frame (typical and worst), by part, plus any single step over 1 ms. Use with the frame stats of the game log."),
                "party_perf");
            // For these three rows the hint text is just the environment variable name.
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Bug16, Localization.T("Frame statistics in the log"), "BB_FRAME_STATS", "frame_stats");
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.WindowMultiple16, Localization.T("FSR 4 profile in the log"), "BB_FSR4_PROFILE", "fsr_profile");
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Speaker216, Localization.T("Audio statistics in the log"), "BB_AUDIO_STATS", "audio_stats");
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.WindowMultiple16, Localization.T("Online memory watch (crash)"),
                Localization.T("BB_HEAP_WATCH_LOG: every 20 seconds, which parts of the game hold the memory its online code uses "
                    + "(server requests, the other players' character sync), and each request that fails. For reports of a crash "
                    + "with the game's own \"Transaction failed\" panic. Off by default"),
                "heap_watch_log");
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Bug16, Localization.T("Network receive gap log (co-op outages)"),
                Localization.T("BB_NET_RXGAP_LOG: for reports of \"connection unstable\" or outage lines in a party: when a player's "
                    + "game traffic was silent for 2 s or more, whether this PC's receive thread ran on time meanwhile and whether the "
                    + "other players kept arriving, plus a summary once a minute. At most 20 lines a minute"),
                "net_rxgap_log");
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.ArrowSyncCircle16, Localization.T("Loading profile in the log"),
                Localization.T("BB_SAMPLE_THREADS: where the game's main, render and file threads spend their time, every 5 seconds. For slow " +
                "loading; costs a little speed"), "load_profile");
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.Timer24, Localization.T("Render stage timings in the log"),
                Localization.T("BB_SECTIONS: where each frame's CPU time goes (with frame statistics). It costs FPS, so it applies to the next game only"), "section_stats");
            SettingToggle(Wpf.Ui.Controls.SymbolRegular.CameraEdit24, Localization.T("Capture shaders"),
                "BB_SHADER_CAPTURE: every shader the game uses is saved once to logs\\shaders (a few MB), for testing the new native "
                + "shader compiler offline. Costs a little time the first time each shader is seen", "shader_capture");
            // The value is trimmed before it is stored. No change callback is passed, so the
            // conflict note in the summary card is redrawn on the next ShowChanged call, for
            // example in OnShown.
            TextRow(Wpf.Ui.Controls.SymbolRegular.Code16, Localization.T("Extra variables"),
                Localization.T("NAME=value pairs separated by spaces, passed to the game. For anything Engine switches doesn't list; a variable set here wins over its switch there"),
                "BB_EXAMPLE=1", () => S.Str("extra_env"), v => S.Set("extra_env", v.Trim()), width: 300);

            // Fixed notice text about the engine and its licences, shown under its own heading.
            Group(Localization.T("About"));
            Body.Children.Add(Text(Localization.T("Nightwatch Co-op is a modified version of Lantern Engine by Corvin (https://lantern-engine.example/), ")
                + Localization.T("with meltato's seamless co-op and its own changes. It is not an official Lantern Engine release, and Corvin is not involved in it. ")
                + Localization.T("Free software under the GNU GPL v3 or later with additional terms: see NOTICE in the game's folder.") + " "
                + Localization.T("Online play installs the official, unmodified OpenVPN (GPL v2, source at https://openvpn.net) after you agree."), "Faint"));
            // Fills the summary card from the stored settings once every row exists.
            ShowChanged();

            // Keeps the folder hint current when the engine folder is resolved again elsewhere.
            Ws.PortChanged += ShowPort;
        }

        /// <summary>
        /// Re-reads the settings each time the page is shown, so the summary, the folder hint and
        /// the custom rows reflect values set since the page was built.
        /// </summary>
        public override void OnShown()
        {
            ShowChanged();
            ShowPort();
            ShowMethod();
        }

        // The launcher-level switches of a group, above the engine ones.
        private void LauncherRows(string group)
        {
            // Only the Performance and Sound groups have launcher-level rows; any other group name
            // adds nothing here.
            if (group == "Performance")
            {
                SettingCombo(Wpf.Ui.Controls.SymbolRegular.Flash24, Localization.T("Two-stage GPU pipeline"),
                    Localization.T("20–30% faster; turn off if the game is unstable"), Choices.DrawPipe, "draw_pipe");
                SettingCombo(Wpf.Ui.Controls.SymbolRegular.ArrowSync16, Localization.T("CPU reads of GPU data"),
                    Localization.T("Relaxed is the default"), Choices.Readbacks, "readbacks");
                SettingCombo(Wpf.Ui.Controls.SymbolRegular.WindowMultiple16, Localization.T("Older CPU support"), Localization.T("For AMD FX and Intel 2nd/3rd generation Core (no MOVBE/BMI1): the game's newer CPU instructions are replaced when it starts. Best effort"),
                    Choices.LegacyCpu, "legacy_cpu");
            }
            else if (group == "Sound")
            {
                SettingCombo(Wpf.Ui.Controls.SymbolRegular.Speaker216, Localization.T("Sound output"),
                    Localization.T("If the sound jitters or crackles, try DirectSound. The larger buffer is steadier but the sound comes a little later"),
                    Choices.SoundOutput, "sound_output");
                SettingToggle(Wpf.Ui.Controls.SymbolRegular.Speaker216, Localization.T("Mute in the background"),
                    Localization.T("No sound while the game window is not in front or is minimized"), "mute_unfocused");
                SettingToggle(Wpf.Ui.Controls.SymbolRegular.Speaker216, Localization.T("Sound threads first"),
                    Localization.T("For CPUs with many slower cores (older Xeons and similar): the game's sound runs before its other threads, against late or stuttering sound. Off by default"),
                    "audio_priority");
            }
        }

        // The converted game files: convert and delete buttons and the switch that uses them, in one card.
        private void ZstdRows(Panel into)
        {
            TextBlock status = null;
            Button convert = null, delete = null;
            // Starts from the stored zstd_files value. Each click writes the new state and
            // schedules a save.
            var toggle = new Wpf.Ui.Controls.ToggleSwitch { IsChecked = S.Bool("zstd_files"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0) };
            toggle.Click += (_, _) => { S.Set("zstd_files", toggle.IsChecked == true); Ws.SaveSoon(); };
            // Shows the state of the converted files on disk.
            void Refresh()
            {
                // Summary gives the file count, whether the conversion finished and the total
                // size. Dividing by 1073741824 (2^30) gives GB, so 16106127360 bytes shows as 15.0
                // GB.
                var (count, finished, bytes) = ZstdFiles.Summary(ZstdFiles.Dir(S));
                SetHint(status, count == 0 ? Localization.T("Not converted yet.") :
                                finished ? Localization.F($"{count} files converted ({bytes / 1073741824.0:0.0} GB).") :
                                Localization.F($"{count} files converted ({bytes / 1073741824.0:0.0} GB), not finished: convert again to continue."));
                // A finished conversion turns the button into Re-Convert. Delete shows only when
                // some file exists, and the switch only once the conversion has finished, so it
                // cannot be turned on for a partial set.
                convert.Content = finished ? Localization.T("Re-Convert") : Localization.T("Convert");
                delete.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
                toggle.Visibility = finished ? Visibility.Visible : Visibility.Collapsed;
                toggle.IsChecked = S.Bool("zstd_files");
            }
            // Disables or enables all three controls together while a conversion or deletion runs.
            void Busying(bool busy) => toggle.IsEnabled = delete.IsEnabled = convert.IsEnabled = !busy;

            convert = SmallButton(Localization.T("Convert"), Wpf.Ui.Controls.SymbolRegular.DatabaseLightning16, async (_, _) =>
            {
                var dir = ZstdFiles.Dir(S);
                var source = GameEnvironment.GameDir(S);
                // Returns without changing anything when no game folder is known or ZstdFiles
                // reports work already running.
                if (source.Length == 0 || ZstdFiles.Busy) return;
                Busying(true);
                SetHint(status, Localization.T("Starting"));
                Ws.Log(Localization.F($"Faster loading: converting the game files to {dir}"), LogLevel.Step);
                // Each output line from the converter is passed to the UI thread with BeginInvoke.
                // Lines starting with Progress or Verified replace the status hint, and all other
                // lines go to the log with a bb-zstdpack prefix.
                Action<string> line = l => Dispatcher.BeginInvoke(new Action(() =>
                {
                    bool progress = l.StartsWith("Progress", StringComparison.Ordinal)
                        || l.StartsWith("Verified", StringComparison.Ordinal);
                    if (progress) SetHint(status, l);
                    else Ws.Log("bb-zstdpack: " + l, LogLevel.Info);
                }));
                int exit; string message;
                // IO and Win32 errors become exit code -1 with their message, so they reach the
                // same logging as a failed run. Any other exception type is not caught here.
                try { (exit, message) = await ZstdFiles.Convert(Path.GetFullPath(source), dir, line); }
                catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception)
                { message = ex.Message; exit = -1; }
                // Exit code 0 turns the option on and saves. Code 3 is reported as lack of free
                // space, and any other code, -1 included, as an unfinished conversion that a new
                // run continues.
                if (exit == 0) { S.Set("zstd_files", true); Ws.SaveSoon();
                    Ws.Log(Localization.T("Faster loading: the game files are converted and checked; the option is "
                        + "on (from the next start)."), LogLevel.Step); }
                else if (exit == 3) Ws.Log(Localization.F($"Faster loading: not enough free space for the converted files ({message})."), LogLevel.Warn);
                else Ws.Log(Localization.F($"Faster loading: the conversion did not finish: {message} (exit code {exit}). Convert again to continue."), LogLevel.Warn);
                // Re-enables the controls and redraws the card from what is now on disk, whatever
                // the exit code was.
                Busying(false);
                Refresh();
            }, ControlAppearance.Secondary);
            delete = SmallButton(Localization.T("Delete converted files"), Wpf.Ui.Controls.SymbolRegular.Delete16, async (_, _) =>
            {
                var dir = ZstdFiles.Dir(S);
                if (ZstdFiles.Busy) return;
                // Reads the current size only to show it in the confirmation text.
                var (_, _, bytes) = ZstdFiles.Summary(dir);
                if (!Prompt.Confirm(Localization.T("Delete the converted files?"),
                        Localization.F($"This deletes {dir} ({bytes / 1073741824.0:0.0} GB) and turns faster loading off. Your game folder is not touched; you can convert again at any time."),
                        Localization.T("Delete")))
                    return;
                Busying(true);
                SetHint(status, Localization.T("Deleting"));
                // The option is turned off and saved before the deletion starts, so it is already
                // off even if deleting fails part way.
                S.Set("zstd_files", false);
                Ws.SaveSoon();
                // The deletion runs on a thread-pool task so the window keeps responding. IO and
                // access errors are logged as a warning instead of being thrown.
                try { await Task.Run(() => ZstdFiles.Delete(dir));
                    Ws.Log(Localization.F($"Faster loading: deleted the converted files ({dir})."), LogLevel.Step); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Ws.Log(Localization.F($"Faster loading: could not delete the converted files: {ex.Message}"), LogLevel.Warn); }
                Busying(false);
                Refresh();
            }, ControlAppearance.Secondary);

            // Left to right: delete, convert, then the switch, which Refresh hides until a
            // conversion has finished.
            var box = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            box.Children.Add(delete);
            box.Children.Add(convert);
            box.Children.Add(toggle);
            // Added to the panel given as into, which is the experimental section, with its hint
            // bound to status.
            Add(Card(Wpf.Ui.Controls.SymbolRegular.ArrowTrendingCheckmark24,
                Localization.T("Faster loading by converting game files (one-time, about 15 GB)"),
                Localization.T("Loading screens get a little shorter (about 0.2 s per lamp trip). Convert copies the game's packed files once, in a format that unpacks about twice as fast, into a folder next to the game folder (game folder name + -zstd): 5 to 15 minutes depending on the CPU, about 15 GB free on that drive. Resumable after an interruption; every converted file is checked against the original. Your game folder is never changed, the party still compares the original files, and a mod that replaces a file still wins. The switch appears once the files are converted (on by then; takes effect at the next start). Re-Convert redoes the files whose original changed (after a game update) and checks them all again; Delete converted files removes the folder"),
                box, out status), into);
            // First redraw, now that status, convert, delete and the toggle all exist.
            Refresh();
        }

        /// <summary>
        /// For a valid engine folder, shows the path, adds a note when it equals the detected
        /// folder, and gives a short line on what the folder holds. Otherwise it shows where the
        /// folder is normally found.
        /// </summary>
        private void ShowPort() => SetHint(_portHint,
            Paths.IsPortDir(Paths.PortDir)
                ? Paths.PortDir + (Paths.DetectPortDir() == Paths.PortDir ? Localization.T("  ·  the package this launcher is in") : "")
                  + Localization.T("\nThe engine that runs your game: out\\bb-probe.exe, its scripts and Python. Your game files stay where they are")
                : Localization.T("Not found. It is normally the folder this launcher is in (with bin\\bb-probe.exe and run.py)"));

        /// <summary>
        /// The custom command and arguments rows are visible only for the custom launch method.
        /// </summary>
        private void ShowMethod() => _customRows.Visibility = GameRunner.Custom(S) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A null result means the picker was cancelled. A folder that fails Paths.IsPortDir gets a
        /// warning and leaves port_dir unchanged. A valid one goes through the same store, resolve,
        /// save and redraw steps as the detect button.
        /// </summary>
        private void ChoosePort()
        {
            var dir = PickFolder(Localization.T("Engine folder (with run.py and bin\\bb-probe.exe)"), Paths.PortDir);
            if (dir == null) return;
            if (!Paths.IsPortDir(dir))
            {
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                    Localization.T("That folder has no run.py with Bloodborne.exe or bin\\bb-probe.exe."), Localization.T("Engine folder"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            S.Set("port_dir", dir);
            Ws.ResolvePort();
            Ws.SaveSoon();
            ShowPort();
        }

        // A toggle that hands an engine feature to the engine, remembered so the preset can follow it.
        private void Feature(Wpf.Ui.Controls.SymbolRegular icon, string title, string hint, string key, Panel into)
            => _features[key] = SettingToggle(icon, title, hint, key, into, SyncPreset);

        /// <summary>
        /// Runs after a preset is applied. Each recorded feature toggle is set from S, then
        /// SyncPreset selects the preset those values map to.
        /// </summary>
        private void SyncFeatures()
        {
            foreach (var (key, toggle) in _features)
                toggle.IsChecked = S.Bool(key);
            SyncPreset();
        }

        // Shows the preset that matches the features' current state.
        private void SyncPreset()
        {
            if (_syncing) return;
            _syncing = true;
            // Finds the index of the current preset within EnginePreset.Choices. Segmented gets
            // Select with false, and a ComboBox gets its SelectedIndex set.
            var sel = Choices.IndexOf(EnginePreset.Choices, EnginePreset.Current(S));
            if (_enginePreset is Segmented seg)
                seg.Select(sel, false);
            else if (_enginePreset is ComboBox box)
                box.SelectedIndex = sel;
            // Cleared once the control has been moved, so a later feature change can update the
            // preset again.
            _syncing = false;
        }

        /// <summary>
        /// Maps a switch group name to its row icon. A name not listed here gets the generic app
        /// icon.
        /// </summary>
        private static SymbolRegular GroupIcon(string group) => group switch
        {
            "Graphics" => SymbolRegular.PaintBrush24,
            "Performance" => SymbolRegular.TimelinePlay24,
            "Memory and VRAM" => SymbolRegular.ImageStack20,
            "Upscalers" => SymbolRegular.LeafThree24,
            "Online" => SymbolRegular.Globe16,
            "Input" => SymbolRegular.Keyboard16,
            "Sound" => SymbolRegular.Speaker216,
            "Game fixes" => SymbolRegular.Wrench16,
            "Diagnostics and logs" => SymbolRegular.Bug16,
            _ => SymbolRegular.AppGeneric24,
        };

        /// <summary>
        /// Builds the row that fits the switch kind and registers the matching reset action in
        /// _resets. Every kind except Choice calls ShowChanged through its change callback or its
        /// setter.
        /// </summary>
        private void AddSwitch(EngineSwitch item)
        {
            var icon = GroupIcon(item.Group);
            var hint = EngineSwitches.Describe(item);
            switch (item.Kind)
            {
                case SwitchKind.Toggle:
                    // The toggle is on when the stored value equals item.On, and it writes item.On
                    // or item.Off. The reset checks it only when the default equals item.On.
                    var toggle = ToggleRow(icon, item.Title, hint,
                        () => EngineSwitches.Get(S, item) == item.On,
                        v => EngineSwitches.Set(S, item, v ? item.On : item.Off), changed: ShowChanged);
                    _resets.Add(() => toggle.IsChecked = item.Default == item.On);
                    break;

                case SwitchKind.Number:
                    // Unit-less switches already show their unit inside Format (fps); the rest show
                    // the unit beside the number.
                    string shown = item.Unit.Length > 0 ? item.Format + "' " + item.Unit + "'" : item.Format;
                    var slider = SliderRow(icon, item.Title, hint, item.Min, item.Max, item.Step,
                        () => EngineSwitches.NumberOf(S, item),
                        v => { EngineSwitches.Set(S, item, EngineSwitches.Format(item, v)); ShowChanged(); }, shown,
                        valueWidth: item.Unit.Length > 0 ? 86 : 52);
                    // The reset moves the slider to the switch's default number, as worked out by
                    // EngineSwitches.DefaultNumber.
                    _resets.Add(() => slider.Value = EngineSwitches.DefaultNumber(item));
                    break;

                case SwitchKind.Text:
                    var box = TextRow(icon, item.Title, hint, item.Placeholder,
                        () => EngineSwitches.Get(S, item), v => { EngineSwitches.Set(S, item, v); ShowChanged(); }, width: 300);
                    _resets.Add(() => box.Text = "");
                    break;

                // The choice control can be a Segmented, a ChoiceSwitch or a ComboBox, so the
                // reset looks up the default's index in item.Options and selects it in whichever
                // type was built.
                default: // Choice
                    var control = ComboRow(icon, item.Title, hint, item.Options,
                        () => EngineSwitches.Get(S, item), v => EngineSwitches.Set(S, item, v), changed: ShowChanged);
                    _resets.Add(() =>
                    {
                        int i = Choices.IndexOf(item.Options, item.Default);
                        if (control is Segmented seg) seg.Select(i, true);
                        else if (control is ChoiceSwitch onOff) onOff.Select(i, true);
                        else if (control is ComboBox combo) combo.SelectedIndex = i;
                    });
                    break;
            }
        }

        /// <summary>
        /// Lists every changed switch as its Env name and value joined with commas. With two
        /// switches changed, the card reads "2 passed to the game: " followed by the two pairs.
        /// </summary>
        private void ShowChanged()
        {
            if (_changedHint is null) return;
            var changed = EngineSwitches.Changed(S).ToList();
            // An extra variable with the same name wins over the switch: say so here.
            var extra = GameEnvironment.ExtraVariables(S).Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
            var beaten = changed.Where(c => extra.Contains(c.Env)).Select(c => c.Env).ToList();
            var text = changed.Count == 0
                ? Localization.T("None: the engine runs with its own defaults")
                : Localization.F($"{changed.Count} passed to the game: ")
                    + string.Join(", ", changed.Select(c => c.Env + "=" + c.Value));
            // Adds a second line naming each changed switch whose variable also appears in the
            // extra variables, since the value set there is the one used.
            if (beaten.Count > 0) text += Localization.F($"\nExtra variables also set {string.Join(", ", beaten)}: their value is used");
            SetHint(_changedHint, text);
        }

        /// <summary>
        /// Does nothing when no engine switch is changed, or when the user declines the prompt.
        /// Otherwise it resets the settings, replays every action in _resets so the controls show
        /// the defaults, saves, and redraws the summary.
        /// </summary>
        private void ResetAll()
        {
            if (!EngineSwitches.Changed(S).Any()) return;
            if (!Prompt.Confirm(Localization.T("Reset engine switches"), Localization.T("Every switch on this page goes back to the engine's default."),
                    Localization.T("Reset all")))
                return;
            EngineSwitches.ResetAll(S);
            foreach (var reset in _resets)
                reset();
            Ws.SaveSoon();
            ShowChanged();
        }
    }
}
