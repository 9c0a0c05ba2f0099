/*
 * Builds the launcher's settings page in its constructor, binding each row to a string setting
 * through S.Str and S.Set. ShowAppearance and ShowDiscord then show or hide the rows that only
 * matter for a "custom" choice. The update card follows Ws.UpdateStateChanged, while the version
 * list is fetched lazily by LoadVersionsAsync when the page is first shown, guarded by
 * _versionsLoading and _releases. Shader cache actions refuse while a "bb-probe" process runs and
 * do their heavy work off the UI thread. Importing settings goes through OfferSettings (parse,
 * diff, ask, back up, apply, restart), and Rebuild hands the folder to an external builder before
 * shutting the launcher down.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using BloodborneLauncher.Build;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

/// <summary>
/// Launcher settings: appearance, folders, shader cache, Discord status, updates and versions,
/// shared settings, and rebuilding (when the sources are here).
/// </summary>
public sealed class SettingsPage : LauncherPage
{
    /// <summary>
    /// Hint under the Launcher build card, filled from BuildStatus by Refresh each time the page is
    /// shown.
    /// </summary>
    readonly System.Windows.Controls.TextBlock _buildHint;
    readonly System.Windows.Controls.TextBlock _updateHint;
    /// <summary>
    /// Shown only while Ws.Update holds an offered release; UpdateUpdates toggles its visibility.
    /// </summary>
    readonly Wpf.Ui.Controls.Button _updateNow;
    readonly System.Windows.Controls.ComboBox _versions;
    readonly Wpf.Ui.Controls.Button _installVersion;
    readonly System.Windows.Controls.TextBlock _versionHint;
    /// <summary>
    /// Null until a load succeeds, and set back to null after a failed one, so the next plain
    /// (unforced) load tries again.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<Updater.Release>? _releases;
    /// <summary>
    /// True while a fetch is running, so a refresh click during a load cannot start a second fetch
    /// that would clear and refill the same combo items.
    /// </summary>
    bool _versionsLoading;
    readonly StackPanel _themeColour;
    readonly StackPanel _picture;
    /// <summary>
    /// Nullable because Card assigns it through an out parameter; ShowAppearance writes the chosen
    /// file path or its absence into it.
    /// </summary>
    System.Windows.Controls.TextBlock? _pictureHint;
    readonly StackPanel _discord;
    readonly System.Windows.Controls.TextBlock _discordHint;
    /// <summary>
    /// Not built here directly: it is the hint of the Application ID row, taken from _discord right
    /// after that row is added.
    /// </summary>
    readonly System.Windows.Controls.TextBlock _appIdHint;

    public SettingsPage() : base(Localization.T("Launcher"),
        Localization.T("How the launcher looks, its language and version, the shader cache, and settings to share."))
    {
        Group(Localization.T("Appearance"));
        // A look or backdrop change shows at once: the shell repaints from the settings.
        void Repaint() { ShowAppearance(); MainWindow.Instance?.ApplyBackdrop(); }
        ComboRow(SymbolRegular.PaintBrush24, Localization.T("Theme"), null, LauncherTheme.Themes,
            () => S.Str("ui_theme"), v => S.Set("ui_theme", v), changed: Repaint);
        // Holds the colour row so ShowAppearance can hide it unless the theme setting is "custom".
        _themeColour = new StackPanel();
        // Only a colour that parses repaints, so a half-typed one leaves the look as it was.
        TextRow(SymbolRegular.Color24, Localization.T("Colour"), Localization.T("#RRGGBB, as in any colour picker"),
            LauncherTheme.DefaultCustomColour, () => S.Str("ui_theme_colour"),
            v => { S.Set("ui_theme_colour", v); if (LauncherTheme.ParseColour(v) != null) MainWindow.Instance?.ApplyBackdrop(); },
            _themeColour, 120);
        Body.Children.Add(_themeColour);
        ComboRow(SymbolRegular.Image24, Localization.T("Background"), null,
            [new(Localization.T("The game's artwork"), "game"), new(Localization.T("Your own picture"), "custom"),
                new(Localization.T("None"), "none")],
            () => S.Str("ui_background"), v => S.Set("ui_background", v), changed: Repaint);
        // Holds the background picture card, shown by ShowAppearance only when the background
        // setting is "custom".
        _picture = new StackPanel();
        Add(Card(SymbolRegular.ImageMultiple24, Localization.T("Background picture"), null,
            SmallButton(Localization.T("Choose…"), SymbolRegular.FolderOpen24, (_, _) => ChoosePicture()),
            out _pictureHint), _picture);
        Body.Children.Add(_picture);
        // Run once now so both panels start with visibility and hint matching the saved settings;
        // afterwards only a theme or background change calls it again.
        ShowAppearance();

        ComboRow(SymbolRegular.Translate24, Localization.T("Interface language"), Localization.T("The launcher's own language"),
            Localization.Languages.Select(l => new Choice(l.Name, l.Code)).ToArray(),
            () => S.Str("ui_language"), v => S.Set("ui_language", v),
            // The texts are read at start: the new language shows after a restart.
            changed: () =>
            {
                if (Prompt.Confirm(Localization.T("Interface language"),
                        Localization.T("The launcher restarts to show the new language."), Localization.T("Restart")))
                    Restart();
            });

        Group(Localization.T("Updates"));
        // Ws.Update is read at click time, so a click after the update has gone away does nothing.
        _updateNow = SmallButton(Localization.T("Update"), SymbolRegular.ArrowDownload24,
            async (_, _) => { if (Ws.Update is { } update) await MainWindow.Instance.InstallVersionAsync(update); },
            ControlAppearance.Primary);
        Add(Card(SymbolRegular.ArrowSync16, Localization.T("Launcher updates"), null,
            Row(_updateNow, SmallButton(Localization.T("Check now"), SymbolRegular.ArrowClockwise24,
                async (_, _) => await Ws.CheckForUpdatesAsync(quiet: false))),
            out _updateHint));
        _versions = new System.Windows.Controls.ComboBox { Width = 240, VerticalAlignment = VerticalAlignment.Center };
        _installVersion = SmallButton(Localization.T("Install"), SymbolRegular.ArrowDownload24,
            async (_, _) => await InstallChosenVersionAsync());
        // Install is on only while a listed release is chosen.
        _versions.SelectionChanged += (_, _) =>
            _installVersion.IsEnabled = _versions.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: Updater.Release };
        // The reload button forces a fetch even when a list is already loaded; LoadVersionsAsync
        // catches its own errors, so the discarded task is not awaited.
        Add(Card(SymbolRegular.Archive24, Localization.T("Version"),
            Localization.T("Any published version, an older one too"),
            Row(_versions, _installVersion, IconButton(SymbolRegular.ArrowClockwise24, Localization.T("Load the list again"),
                (_, _) => _ = LoadVersionsAsync(force: true))),
            out _versionHint));
        // Called once to fill the hint now, then on every update state change reported by Ws.
        UpdateUpdates();
        Ws.UpdateStateChanged += UpdateUpdates;

        Group(Localization.T("Shader cache"));
        Add(Card(SymbolRegular.DatabaseLightning16, Localization.T("Shader cache"),
            Localization.T("The compiled shaders the game keeps. A catalog from another player spares the first stutters"),
            Row(SmallButton(Localization.T("Clear"), SymbolRegular.Delete24, (_, _) => ClearShaderCache()),
                SmallButton(Localization.T("Export…"), SymbolRegular.Save24, (_, _) => ExportShaderCache()),
                SmallButton(Localization.T("Add…"), SymbolRegular.FolderOpen24, (_, _) => ImportShaderCache())),
            out _));

        Group(Localization.T("Discord status"));
        // A change shows at once: the presence follows the settings as at each start and stop.
        void Discord()
        {
            ShowDiscord();
            DiscordPresence.Update(S, Ws.Game.Running, Ws.Game.Running ? Ws.Game.StartedAt.ToUniversalTime() : null);
        }
        // The lines the status reads, filled in from an example game while none is live.
        _discordHint = Text("", "Faint");
        Body.Children.Add(_discordHint);
        ComboRow(SymbolRegular.ChatMultiple24, Localization.T("Discord status"),
            Localization.T("Shows the game on your Discord profile while it runs, through an app of your own made at discord.com/developers"),
            Choices.DiscordStatus, () => S.Str("discord_status"), v => S.Set("discord_status", v), changed: Discord);
        _discord = new StackPanel();
        // Each row saves its value and then calls Discord(), so both the preview hint and the live
        // presence follow every edit.
        void Texts(params (string Key, SymbolRegular Icon, string Title, string Info, string Placeholder)[] rows)
        {
            foreach (var (key, icon, title, info, placeholder) in rows)
                TextRow(icon, title, info, placeholder, () => S.Str(key), v => { S.Set(key, v); Discord(); }, _discord);
        }
        var optional = Localization.T("Optional");
        Texts(("discord_app_id", SymbolRegular.AppGeneric24, Localization.T("Application ID"),
                Localization.T("The Application ID of your app at discord.com/developers"), "123456789012345678"));
        // Must run right after the Application ID row is added: [^1] picks the last child of
        // _discord, which would be another row if more were added first.
        _appIdHint = ((SettingRow)_discord.Children[^1]).Hint;
        // Starts with a space because it is appended to the info texts below it.
        var filled = Localization.T(" {area}, {boss}, {level}, {echoes}, {insight} and {version} are filled in");
        Texts(("discord_app_name", SymbolRegular.Edit24, Localization.T("App name"),
                Localization.T("Your app's name, as you gave it there"), optional),
            ("discord_details", SymbolRegular.SlideText24, Localization.T("First line"),
                Localization.T("Left empty: where you are, or Hunting together.") + filled, optional),
            ("discord_state", SymbolRegular.SlideText24, Localization.T("Second line"),
                Localization.T("Left empty: your level, Blood Echoes and Insight.") + filled, optional));
        // The record "with" expression gives each picture choice a translated label without
        // touching the shared DiscordPresence.Pictures entries.
        ComboRow(SymbolRegular.Image24, Localization.T("Picture"), Localization.T("The large picture beside the lines"),
            DiscordPresence.Pictures.Select(c => c with { Label = Localization.T(c.Label) }).ToArray(),
            () => S.Str("discord_picture"), v => S.Set("discord_picture", v), _discord, changed: Discord);
        Texts(("discord_image_url", SymbolRegular.Open24, Localization.T("Picture link"),
                Localization.T("An https link to the large picture, for Picture › Your own link"), "https://…"),
            ("discord_image_text", SymbolRegular.SlideText24, Localization.T("Picture text"),
                Localization.T("Shown over the large picture. Left empty: Nightwatch Co-op.") + filled, optional),
            ("discord_badge_url", SymbolRegular.Open24, Localization.T("Badge link"),
                Localization.T("An https link to the small picture at its corner"), "https://…"),
            ("discord_badge_text", SymbolRegular.SlideText24, Localization.T("Badge text"),
                Localization.T("Shown over the small picture.") + filled, optional));
        // Adds a label row and a link row for button 1, then the same pair for button 2, all bound
        // to numbered keys.
        foreach (var i in new[] { 1, 2 })
            Texts(($"discord_button{i}_label", SymbolRegular.SlideText24, Localization.F($"Button {i}"),
                    Localization.T("Its label, up to 32 characters; it shows only with a link"), optional),
                ($"discord_button{i}_url", SymbolRegular.Open24, Localization.F($"Button {i} link"),
                    Localization.T("An https link the button opens"), "https://…"));
        // Each entry becomes a toggle inside _discord that calls Discord() when flipped, so the
        // presence is resent with the new choice.
        foreach (var (key, icon, title, info) in new[]
        {
            ("discord_timer", SymbolRegular.Timer24, Localization.T("Time played"),
                Localization.T("Discord counts the time since the game started")),
            ("discord_game_place", SymbolRegular.LocationArrows24, Localization.T("Where you are"),
                Localization.T("The area, or the boss you fight, when the game tells it")),
            ("discord_game_stats", SymbolRegular.Gauge24, Localization.T("Your numbers"),
                Localization.T("Your level, Blood Echoes and Insight, when the game tells them")),
        })
            SettingToggle(icon, title, info, key, _discord, Discord);
        Body.Children.Add(_discord);
        // Called after every row exists, so _appIdHint is set and the custom rows start hidden or
        // shown to match the saved status.
        ShowDiscord();

        Group(Localization.T("Share settings"));
        Add(Card(SymbolRegular.Copy24, Localization.T("Share your settings"),
            Localization.T("Graphics, engine, controls and cheats, as a code to paste or a file"),
            Row(SmallButton(Localization.T("Copy code"), SymbolRegular.Copy24, (_, _) => CopySettingsCode()),
                SmallButton(Localization.T("Save settings file"), SymbolRegular.Save24, (_, _) => SaveSettingsFile())),
            out _));
        Add(Card(SymbolRegular.ArrowDownload24, Localization.T("Import settings"),
            Localization.T("Someone else's settings; you see the changes first, and yours are saved before"),
            Row(SmallButton(Localization.T("Paste code"), SymbolRegular.Copy24, (_, _) => ImportSettingsCode()),
                SmallButton(Localization.T("Open file"), SymbolRegular.FolderOpen24, (_, _) => ImportSettingsFile())),
            out _));

        Group(Localization.T("Rebuild"));
        // Rebuilding needs the sources next to this copy; without them the row only tells the version.
        var rebuild = Row(SmallButton(Localization.T("Rebuild"), SymbolRegular.Wrench16, (_, _) => Rebuild(force: false)),
            SmallButton(Localization.T("Rebuild everything"), SymbolRegular.ArrowRepeatAll24, (_, _) => Rebuild(force: true)));
        rebuild.Visibility = Paths.SourceRoot != null ? Visibility.Visible : Visibility.Collapsed;
        // The hint stays empty here; Refresh fills it from BuildStatus when the page is shown.
        Add(Card(SymbolRegular.Wrench16, Localization.T("Launcher build"), null, rebuild, out _buildHint));
    }

    public override void OnShown()
    {
        // Recomputed on each showing, since the sources may have changed since the page was built.
        Refresh();
        // The list is fetched when the page opens, once: reopening uses what was loaded.
        _ = LoadVersionsAsync(force: false);
    }

    /// <summary>
    /// Fills the version list once; a forced load reads it again.
    /// </summary>
    async System.Threading.Tasks.Task LoadVersionsAsync(bool force)
    {
        // && binds tighter than ||, so this returns when a load is running, or when a list exists
        // and no reload was asked for. First open: _releases is null, so it loads. Later open: it
        // returns. Refresh click: force is true, so it loads unless a fetch is still running.
        if (_versionsLoading || _releases != null && !force) return;
        _versionsLoading = true;
        // The combo and Install stay off until the list arrives; the placeholder is selected so
        // the box is not blank meanwhile.
        _versions.IsEnabled = false;
        _installVersion.IsEnabled = false;
        _versions.Items.Clear();
        _versions.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Localization.T("Loading…") });
        _versions.SelectedIndex = 0;
        try
        {
            // A failure here jumps to the catch, which empties the list; a success replaces the
            // placeholder with one item per release.
            _releases = await Updater.AllAsync();
            _versions.Items.Clear();
            System.Windows.Controls.ComboBoxItem? select = null;
            foreach (var release in _releases)
            {
                // Betas and stable releases share one label style; only stable ones are marked.
                var label = Updater.Label(release.Version, release.Beta)
                    + (release.Beta > 0 ? "" : Localization.T("  · stable"))
                    + (release.IsCurrent ? Localization.T("  (installed)") : "");
                var item = new System.Windows.Controls.ComboBoxItem { Content = label, Tag = release };
                _versions.Items.Add(item);
                if (release.IsCurrent) select = item;
            }
            // Prefers the installed release, else the first item, else nothing. The
            // SelectionChanged handler then enables Install only if the chosen item carries a
            // Release.
            _versions.SelectedItem = select ?? (_versions.Items.Count > 0 ? _versions.Items[0] : null);
            _versions.IsEnabled = _versions.Items.Count > 0;
            // The count shown is the number of releases returned, so an empty result gets its own
            // wording instead of "0 versions".
            SetHint(_versionHint, _releases.Count == 0
                ? Localization.F($"You have {Updater.CurrentLabel}; no release is published yet")
                : Localization.F($"You have {Updater.CurrentLabel}. {_releases.Count} versions to choose from"));
        }
        catch (Exception ex)
        {
            // Cleared so the next page showing retries without needing force; Install stays
            // disabled because the items are gone.
            _releases = null;
            _versions.Items.Clear();
            SetHint(_versionHint, Localization.F($"You have {Updater.CurrentLabel}. The list could not be loaded: {ex.GetBaseException().Message}"));
        }
        finally { _versionsLoading = false; }
    }

    async System.Threading.Tasks.Task InstallChosenVersionAsync()
    {
        // Returns quietly when nothing is selected or the item is the placeholder; only a tagged
        // Release is passed on for installing.
        if (_versions.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: Updater.Release release }) return;
        await MainWindow.Instance.InstallVersionAsync(release);
    }

    void Refresh()
    {
        SetHint(_buildHint, BuildStatus());
    }

    void UpdateUpdates()
    {
        // Both values are read once, so the hint and the button see the same state.
        var update = Ws.Update;
        var latest = Ws.Latest;
        _updateNow.Visibility = update != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The hint is chosen in order: an offered update (with ": back to stable" when it is not
        // newer than the running version and beta), then "not checked yet", then "nothing
        // published", then "you have the latest".
        SetHint(_updateHint, update != null
            ? Localization.F($"{update.Name} is available (you have {Updater.CurrentLabel})")
                + (update.IsNewerThan(Updater.Current, Updater.CurrentBeta) ? "" : Localization.T(": back to stable"))
            : !Ws.CheckedAt.HasValue ? Localization.F($"You have {Updater.CurrentLabel}")
            : latest == null ? Localization.F($"You have {Updater.CurrentLabel}; no release is published yet")
            : Localization.F($"You have {Updater.CurrentLabel}, the latest ({latest.Tag})"));
    }

    // ----- appearance -----

    void ShowAppearance()
    {
        // Both panels are keyed to the exact value "custom"; any other value hides them.
        _themeColour.Visibility = S.Str("ui_theme") == "custom" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        _picture.Visibility = S.Str("ui_background") == "custom" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        var path = S.Str("ui_background_image");
        // Three cases: no path saved, an existing file (the path is shown as is), or a saved path
        // whose file is missing.
        SetHint(_pictureHint, path.Length == 0 ? Localization.T("None chosen yet: the game artwork shows")
            : File.Exists(path) ? path : Localization.F($"{path} is missing: the game artwork shows"));
    }

    void ShowDiscord()
    {
        // The rows after the status matter only for the custom one, as the colour row for the
        // custom theme.
        _discord.Visibility = S.Str("discord_status") == "custom" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Without a valid ID LookOf gives nothing, so nothing is sent.
        SetHint(_appIdHint, DiscordPresence.IsAppId(S.Str("discord_app_id")) ? ""
            : Localization.T("Not an application ID (15 to 22 digits): Discord is sent nothing"));
        // The preview runs LookOf on LiveGame.Example; Trim drops the line break when Details or
        // State is empty. With no look the hint is cleared.
        SetHint(_discordHint, DiscordPresence.LookOf(S, LiveGame.Example) is { } look
            ? (look.Details + "\n" + look.State).Trim() : "");
    }

    void ChoosePicture()
    {
        var dialog = new OpenFileDialog
        {
            Title = Localization.T("Background picture"),
            Filter = Localization.T("Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*"),
        };
        // ShowDialog returns a nullable bool, so both cancel and null end here without changing
        // anything.
        if (dialog.ShowDialog() != true) return;
        // The chosen path is saved before ShowAppearance runs, so the hint and backdrop read the
        // new file.
        S.Set("ui_background_image", dialog.FileName);
        Ws.SaveSoon();
        ShowAppearance();
        MainWindow.Instance?.ApplyBackdrop();
    }

    static void Restart()
    {
        // The new settings are written first: the restart exists to read them back.
        Ws.SaveNow();
        // ProcessPath can be null; then no new copy is started, but the launcher still shuts down.
        var path = Environment.ProcessPath;
        if (path != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path)!,
        });
        System.Windows.Application.Current.Shutdown();
    }

    // ----- shader cache -----

    static async void ClearShaderCache()
    {
        // The game may be reading the cache: removing it underneath would leave it half-deleted.
        if (System.Diagnostics.Process.GetProcessesByName("bb-probe").Length > 0)
        {
            Prompt.Tell(Localization.T("Shader cache"),
                Localization.T("Close the game first: it is using the cache."));
            return;
        }
        // The cache folder is resolved under the port directory, matching the path shown in the
        // warning log.
        var cache = Path.Combine(Paths.PortDir, "user", "cache");
        // The delete loop runs on a worker thread and returns how many entries could not be
        // removed; the method resumes afterwards to log the result.
        var failed = await System.Threading.Tasks.Task.Run(() =>
        {
            // A failing entry is counted and skipped instead of stopping the loop, so as much as
            // possible is removed in one pass.
            var skipped = 0;
            if (Directory.Exists(cache))
                foreach (var entry in new DirectoryInfo(cache).EnumerateFileSystemInfos())
                {
                    // engine.txt is kept; every other file and folder at the top level is deleted,
                    // folders recursively.
                    if (entry.Name == "engine.txt") continue;
                    try
                    {
                        if (entry is DirectoryInfo dir) dir.Delete(recursive: true);
                        else entry.Delete();
                    }
                    catch (Exception) { skipped++; }
                }
            return skipped;
        });
        // Example: three locked files give "3 entries could not be removed" at warning level; zero
        // failures logs success.
        Ws.Log(failed == 0
            ? Localization.T("Shader cache cleared: the next start compiles the shaders again.")
            : Localization.F($"Shader cache: {failed} entries could not be removed ({cache})."),
            failed == 0 ? LogLevel.Good : LogLevel.Warn);
    }

    static async void ExportShaderCache()
    {
        var dialog = new SaveFileDialog
        {
            Title = Localization.T("Export shader catalog"),
            Filter = Localization.T("Shader catalog|*.zip"),
            FileName = "Nightwatch Co-op shader catalog " + Updater.EngineId + ".zip",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            Ws.Log(Localization.T("Saving the shader catalog..."), LogLevel.Info);
            // Copying the cache can take a while: off the UI thread.
            var pipelines = await System.Threading.Tasks.Task.Run(() => ShaderCacheShare.Export(dialog.FileName));
            // The logged count is the pipeline count Export returns.
            Ws.Log(Localization.F($"Shader catalog saved: {pipelines} pipelines in {dialog.FileName}"), LogLevel.Good);
        }
        catch (Exception ex) { Ws.Log(Localization.T("Could not export the shader catalog: ") + ex.Message, LogLevel.Bad); }
    }

    static async void ImportShaderCache()
    {
        // The caches are not meant to be read and written at the same time.
        if (System.Diagnostics.Process.GetProcessesByName("bb-probe").Length > 0)
        {
            Prompt.Tell(Localization.T("Shader cache"), Localization.T("Close the game first: it is using the cache."));
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = Localization.T("Add a shader catalog"),
            Filter = Localization.T("Shader catalog|*.zip|All files|*.*"),
        };
        if (dialog.ShowDialog() != true) return;

        bool catalog;
        // IsCatalog chooses between two paths: merging a catalog, or replacing the whole cache. A
        // file it cannot read is rejected here with its error text.
        try { catalog = ShaderCacheShare.IsCatalog(dialog.FileName); }
        catch (Exception ex)
        {
            Prompt.Tell(Localization.T("Shader cache not used"),
                Localization.T("This file doesn't fit: ") + ex.Message + ".");
            return;
        }
        if (catalog)
        {
            var path = dialog.FileName;
            // The game folder is resolved on the UI thread before the merge moves to a worker
            // thread.
            var emulator = GameEnvironment.GameDir(Ws.Settings);
            Ws.Log(Localization.T("Adding the shader catalog: its shaders are compiled now, this can take a minute..."), LogLevel.Info);
            try
            {
                // The merge can take a minute, so it runs off the UI thread; its result is the
                // number of pipelines added.
                var added = await System.Threading.Tasks.Task.Run(() => ShaderCacheShare.Merge(path, emulator));
                Ws.Log(Localization.F($"Shader catalog added: {added} new pipelines; the game builds them at the next start."), LogLevel.Good);
            }
            catch (Exception ex)
            {
                Prompt.Tell(Localization.T("Shader catalog not used"),
                    Localization.T("This file doesn't fit: ") + ex.Message + ".");
            }
            // A catalog ends here whether or not the merge succeeded, so the replace path below is
            // never reached for it.
            return;
        }

        // Counts the pipelines already in the CUSA03173 cache folder; the replace question is
        // asked only when there are any.
        var mine = ShaderCacheShare.Pipelines(Path.Combine(ShaderCacheShare.CacheDir, "CUSA03173"));
        if (mine > 0 && !Prompt.Confirm(Localization.T("Replace your shader cache?"),
            Localization.F($"Yours has {mine} pipelines; it is kept as a backup (user\\cache\\CUSA03173.bak)."),
            Localization.T("Replace")))
            return;
        try
        {
            // Unlike Merge, Import runs on the UI thread; it returns the number of pipelines taken
            // in.
            var pipelines = ShaderCacheShare.Import(dialog.FileName);
            Ws.Log(Localization.F($"Shader cache: {pipelines} pipelines taken; the game loads them at the next start."), LogLevel.Good);
        }
        catch (Exception ex)
        {
            Prompt.Tell(Localization.T("Shader cache not used"),
                Localization.T("This file doesn't fit: ") + ex.Message + ".");
        }
    }

    // ----- sharing settings -----

    void CopySettingsCode()
    {
        // Takes the current ini and settings as one snapshot and turns it into a code; a false
        // result from ClipboardText.Set means the copy failed, and nothing more is shown.
        if (!ClipboardText.Set(SharedSettings.ToCode(SharedSettings.Take(Ini, S))))
        {
            Ws.Log(Localization.T("Could not copy: another program is using the clipboard. Try again, or use Save settings file."), LogLevel.Warn);
            return;
        }
        Ws.Log(Localization.T("Settings code copied. Paste it in Discord; others import it in Launcher › Share settings."), LogLevel.Good);
        Prompt.Tell(Localization.T("Settings code copied"),
            Localization.T("Paste it in Discord or anywhere else. Others use Import settings › Paste code."));
    }

    void SaveSettingsFile()
    {
        var dialog = new SaveFileDialog
        {
            Title = Localization.T("Save settings"),
            FileName = "Nightwatch Co-op settings.json",
            Filter = Localization.T("Settings|*.json"),
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // Same snapshot as the code, written as indented JSON; write errors are logged, not
            // thrown.
            File.WriteAllText(dialog.FileName, SharedSettings.ToJson(SharedSettings.Take(Ini, S), indented: true));
            Ws.Log(Localization.T("Settings saved: ") + dialog.FileName, LogLevel.Good);
        }
        catch (Exception ex)
        { Ws.Log(Localization.T("Could not save the settings: ") + ex.Message, LogLevel.Bad); }
    }

    void ImportSettingsCode()
    {
        string current;
        // Reading the clipboard throws ExternalException when another program holds it; the field
        // then simply starts empty.
        try { current = Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
        catch (System.Runtime.InteropServices.ExternalException) { current = ""; }
        var rows = Prompt.Ask(Localization.T("Import settings"),
            Localization.F($"Paste the code someone shared (it starts with {SharedSettings.CodePrefix})."),
            new Prompt.Field(Localization.T("Code"),
                current.Contains(SharedSettings.CodePrefix, StringComparison.OrdinalIgnoreCase) ? current.Trim() : "",
                SharedSettings.CodePrefix + "…", multiline: true));
        // Ask returns null on cancel; a blank entry also ends here before any parsing.
        if (rows == null || rows[0].Trim().Length == 0) return;
        OfferSettings(rows[0]);
    }

    void ImportSettingsFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = Localization.T("Import settings"),
            Filter = Localization.T("Settings|*.json;*.txt|All files|*.*"),
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            // A settings document is a few kilobytes: anything bigger is not one, and reading
            // it would waste memory before the error below is shown.
            if (new FileInfo(dialog.FileName).Length > 262144L)
                throw new FormatException(Localization.T("That file is far too large to be shared settings."));
            OfferSettings(File.ReadAllText(dialog.FileName));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or FormatException)
        { Prompt.Tell(Localization.T("Could not import"), ex.Message); }
    }

    /// <summary>Reads a pasted code and asks before anything is changed.</summary>
    void OfferSettings(string text)
    {
        // Refused while the game runs, before parsing, so nothing is read or written in that
        // state.
        if (Ws.Game.Running)
        {
            Prompt.Tell(Localization.T("Close the game first"),
                Localization.T("The game changes these settings too while it runs."));
            return;
        }
        SharedSettings.Snapshot shared;
        try { shared = SharedSettings.Parse(text); }
        catch (FormatException ex) { Prompt.Tell(Localization.T("Could not import"), ex.Message); return; }

        // All three parts are compared, so the counts below cover every kind of change the
        // snapshot brings.
        var everything = new System.Collections.Generic.HashSet<SharedSettings.Part>
        { SharedSettings.Part.Settings, SharedSettings.Part.Controls, SharedSettings.Part.Cheats };
        var changes = SharedSettings.Changes(shared, Ini, S, everything);
        // An identical snapshot stops here, with no backup written and no restart.
        if (changes.Count == 0)
        {
            Prompt.Tell(Localization.T("Nothing to change"), Localization.T("These settings are the same as yours."));
            return;
        }
        // Graphics settings are often wanted without someone else's controls and cheats:
        // when both arrive, the choice is offered.
        var groups = new System.Collections.Generic.List<string>();
        var displays = changes.Count(c => c.Part == SharedSettings.Part.Settings);
        var controls = changes.Count(c => c.Part == SharedSettings.Part.Controls);
        var cheats = changes.Count(c => c.Part == SharedSettings.Part.Cheats);
        if (displays > 0) groups.Add(Localization.F($"{displays} graphics and engine"));
        if (controls > 0) groups.Add(Localization.F($"{controls} controls"));
        if (cheats > 0) groups.Add(Localization.F($"{cheats} cheats"));
        // Lists at most 12 changes. Example: 15 changes show 12 lines followed by "…and 3 more".
        var shown = string.Join("\n", changes.Take(12).Select(SharedSettings.Describe))
            + (changes.Count > 12 ? Localization.F($"\n…and {changes.Count - 12} more") : "");
        var question = Localization.F($"From {shared.From}: {changes.Count} changes ({(string.Join(", ", groups.Where(g => g != null)))}).\n\n{shown}\n\n")
            + Localization.T("Your current settings are saved first. The launcher restarts to show the new ones.");

        var apply = everything;
        // A three-way choice appears only when graphics changes come together with control or
        // cheat changes; otherwise a plain confirm applies everything.
        if (displays > 0 && controls + cheats > 0)
        {
            var choice = Prompt.Choose(Localization.T("Import settings"), question,
                Localization.T("Cancel"), Localization.T("Keep my controls and cheats"), Localization.T("Import all"));
            // Index 0 is Cancel, so zero or below ends without changes; 2 applies everything, and
            // 1 applies only the graphics and engine part.
            if (choice <= 0) return;
            apply = choice == 2
                ? everything
                : new System.Collections.Generic.HashSet<SharedSettings.Part> { SharedSettings.Part.Settings };
        }
        else if (!Prompt.Confirm(Localization.T("Import settings"), question, Localization.T("Import"))) return;

        try
        {
            // The current settings are saved first: applying writes straight over them.
            var saved = Path.Combine(Paths.ConfigDir, "settings-before-import.json");
            // Each import overwrites the same backup file, so it always holds the settings from
            // just before the latest import.
            File.WriteAllText(saved, SharedSettings.ToJson(SharedSettings.Take(Ini, S), indented: true));
            // Runs only after the backup was written; a failed backup skips the apply.
            SharedSettings.Apply(shared, Ini, S, apply);
            Ws.Log(Localization.F($"Imported settings from {shared.From}. Your previous ones: {saved} (Import settings › Open file)."), LogLevel.Good);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        { Prompt.Tell(Localization.T("Could not import"), ex.Message); return; }
        // One launch is one set of settings: restarting is what applies them.
        Restart();
    }

    // ----- rebuild -----

    static string? BuilderPath()
    {
        // Looked for beside the running executable first, then in the app folder of a source
        // checkout; null when neither exists.
        var beside = Path.Combine(AppContext.BaseDirectory, "Build Launcher.exe");
        if (File.Exists(beside)) return beside;
        // In a source checkout the builder sits in the built app folder.
        var root = Paths.SourceRoot;
        if (root != null)
        {
            var nested = Path.Combine(SourceStamp.AppDirOf(root), "Build Launcher.exe");
            if (File.Exists(nested)) return nested;
        }
        return null;
    }

    static string BuildStatus()
    {
        // ToString(3) keeps major.minor.build; a null version leaves that part empty.
        var version = typeof(SettingsPage).Assembly.GetName().Version;
        var root = Paths.SourceRoot;
        if (root == null)
            return Localization.F($"Version {version?.ToString(3)}. The sources (launcher/windows) are not next to this copy, so it cannot rebuild itself.");
        // The stamp saved with the build is compared with a fresh computation over the sources:
        // equal values mean the build matches the sources.
        var stamp = SourceStamp.Read(SourceStamp.AppDirOf(root));
        var evidence = SourceStamp.Compute(root, "BloodborneLauncher");
        var fresh = stamp.Launcher == evidence
            ? Localization.T("Up to date with the sources")
            : Localization.T("The sources changed since this build: rebuild to pick the changes up");
        // A stamp with no build time (default) adds no " · built" part.
        var built = stamp.Built == default ? "" : Localization.F($" · built {stamp.Built.ToLocalTime():yyyy-MM-dd HH:mm}");
        return Localization.F($"Version {version?.ToString(3)}{built}. {fresh}.");
    }

    void Rebuild(bool force)
    {
        var builder = BuilderPath();
        if (builder == null)
        {
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                Localization.F($"{"Build Launcher.exe"} was not found next to the launcher."),
                Localization.T("Rebuild"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // The builder replaces this folder: the running game would keep its files.
        if (Ws.Game.Running)
        {
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow,
                Localization.T("Stop the game before rebuilding the launcher."),
                Localization.T("Rebuild"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Nothing unsaved: the rebuild replaces this copy and a restart reads the settings.
        Ws.SaveNow();
        // Example: process 4242 with force gives "--wait-pid 4242 --force", telling the builder
        // which process to wait for.
        var args = $"--wait-pid {Environment.ProcessId}" + (force ? " --force" : "");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(builder, args)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(builder)!,
        });
        // Shut down right after the builder starts, so the process the builder waits for ends.
        System.Windows.Application.Current.Shutdown();
    }
}
