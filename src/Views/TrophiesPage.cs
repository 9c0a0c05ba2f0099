/*
 * Builds the trophy page: a completion summary, a filterable trophy list, the in-game notification
 * settings and progress controls. The constructor builds the visual tree once and hooks Refresh to
 * Ws.TrophiesChanged. OnShown refreshes and starts a background check of the game's bb-probe.exe,
 * and that check decides whether the warning bar opens. Refresh rewrites the summary numbers on
 * every call, but rebuilds the grade tally and the list only when the filter or the set of unlocks
 * changes. The probe result and the grade brushes live in static fields, so every instance of the
 * page shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using BloodborneLauncher.Core;

using Microsoft.Win32;

using Wpf.Ui.Controls;

using static BloodborneLauncher.Core.Localization;

using TextBlock = System.Windows.Controls.TextBlock;

namespace BloodborneLauncher.Views;

/// <summary>
/// The trophy case: completion, the list of trophies, and the notification
/// shown in game when one unlocks.
/// </summary>
public sealed class TrophiesPage : LauncherPage
{
    private readonly TextBlock _percent;
    private readonly TextBlock _count;
    private readonly TextBlock _points;
    private readonly TextBlock _baseText;
    private readonly TextBlock _dlcText;
    private readonly System.Windows.Controls.ProgressBar _overall;
    private readonly System.Windows.Controls.ProgressBar _base;
    private readonly System.Windows.Controls.ProgressBar _dlc;
    private readonly InfoBar _support;
    private readonly System.Windows.Controls.Primitives.UniformGrid _grades = new() { Rows = 1, Margin = new(0, 16, 0, 0) };
    private readonly StackPanel _list = new();
    private readonly TextBlock _logHint;

    /// <summary>
    /// Cached probe result, kept in a static field so it outlives this page instance; it is reused
    /// only while the executable's path, size and UTC last-write time all still match.
    /// </summary>
    private static (string Exe, long Size, DateTime Modified, bool Reports)? _probeChecked;
    /// <summary>
    /// Frozen brushes per grade, filled lazily by GradeBrush.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Grade, System.Windows.Media.Brush> GradeBrushes = new();
    /// <summary>
    /// _shown holds the key of the last rebuilt list and starts null, so the first Refresh always
    /// rebuilds; _filter holds one of the filter combo's Tag values, "all", "earned" or "locked".
    /// </summary>
    private string _shown; private string _filter = "all";

    public TrophiesPage() : base(T("Trophies"), T("Bloodborne's 40 trophies, your completion rate, and the notification shown in game when one unlocks."))
    {
        // Stays closed until CheckSupportAsync decides the running build cannot report trophies.
        _support = new() { IsClosable = false, Severity = InfoBarSeverity.Warning, Margin = new(0, 14, 0, 0) };
        Body.Children.Add(_support);

        var hero = new Card { Margin = new(0, 18, 0, 0) };
        var hs = new StackPanel();

        var top = new System.Windows.Controls.Grid();
        top.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        top.ColumnDefinitions.Add(new() { Width = new(1, System.Windows.GridUnitType.Star) });
        _percent = new() { FontSize = 40, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        _percent.SetResourceReference(System.Windows.Controls.TextBlock.FontFamilyProperty, "MonoFont");
        top.Children.Add(_percent);
        var right = new StackPanel { Margin = new(18, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        right.Children.Add(Text(T("COMPLETION"), "StatLabel"));
        _count = Text("", "RowTitle"); _points = Text("", "Faint");
        right.Children.Add(_count); right.Children.Add(_points);
        System.Windows.Controls.Grid.SetColumn(right, 1);
        top.Children.Add(right);
        hs.Children.Add(top);

        _overall = Bar(10); _overall.Margin = new(0, 14, 0, 0);
        hs.Children.Add(_overall);

        var split = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Margin = new(0, 14, 0, 0) };
        split.Children.Add(Part("Bloodborne", out _baseText, out _base));
        split.Children.Add(Part(T("The Old Hunters"), out _dlcText, out _dlc));
        hs.Children.Add(split);

        hs.Children.Add(_grades);
        hero.Content = hs;
        Body.Children.Add(hero);

        var head = new System.Windows.Controls.Grid { Margin = new(2, 24, 0, 8) };
        head.ColumnDefinitions.Add(new() { Width = new(1, System.Windows.GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = System.Windows.GridLength.Auto });
        var title = Text(T("All trophies"), "GroupHeader");
        title.Margin = new(0); title.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        head.Children.Add(title);
        var filter = new System.Windows.Controls.ComboBox { Width = 150 };
        // The label is localized, but Tag carries a fixed value, so Refresh compares against the
        // Tag and never the shown text.
        foreach (var (label, value) in new[] { (T("All"), "all"), (T("Earned"), "earned"), (T("Locked"), "locked") })
            filter.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = label, Tag = value });
        ComboSearch.Attach(filter);
        // The initial selection is set before SelectionChanged is subscribed, so it does not start
        // a Refresh while the rest of the page, such as _logHint, is still unbuilt.
        filter.SelectedIndex = 0;
        filter.SelectionChanged += (_, _) => { _filter = (string)((System.Windows.Controls.ComboBoxItem)filter.SelectedItem).Tag; Refresh(); };
        System.Windows.Controls.Grid.SetColumn(filter, 1);
        head.Children.Add(filter);
        Body.Children.Add(head);

        var list = Pane(_list);
        list.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "TrophyListBrush");
        list.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "TrophyListStrokeBrush");
        Body.Children.Add(list);

        Group(T("Notification"));

        var banner = new StackPanel();
        // Shows the banner group (position, sound, volume, sound file, test) only while
        // notifications are on; the toggle calls it on every change.
        void Apply() => banner.Visibility = S.Bool("trophy_notifications") ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        SettingToggle(SymbolRegular.Trophy32, T("Show in game"), T("A small banner in a corner of the game's screen, without taking focus. In fullscreen it needs Display › Borderless fullscreen"), "trophy_notifications", null, Apply);
        ComboRow(SymbolRegular.LocationArrows24, T("Position"), null,
            new[] { new Choice(T("Top right"), "top-right"), new Choice(T("Top left"), "top-left"), new Choice(T("Bottom right"), "bottom-right"), new Choice(T("Bottom left"), "bottom-left") },
            () => S.Str("trophy_position"), v => S.Set("trophy_position", v), banner);
        SettingToggle(SymbolRegular.MusicNote24, T("Play a sound"), null, "trophy_sound", banner);
        SliderRow(SymbolRegular.Speaker224, T("Volume"), null, 0, 100, 5, () => S.Int("trophy_volume"), v => S.Set("trophy_volume", (int)v), "0", banner);
        // An empty trophy_sound_file means the built-in chime, which is why the reset button
        // stores "" rather than removing the setting.
        Add(Card(SymbolRegular.MusicNote124, T("Sound file"), T("A sound of your own (WAV, MP3, MP4/M4A); empty uses the built-in chime"),
            Row(SmallButton(T("Choose…"), SymbolRegular.FolderOpen20, (_, _) => ChooseSound(), ControlAppearance.Secondary),
                IconButton(SymbolRegular.ArrowReset20, T("Use the built-in chime"), (_, _) => { S.Set("trophy_sound_file", ""); Ws.SaveSoon(); Ws.Log(T("Trophy sound: built-in chime."), LogLevel.Step); })), out _), banner);
        // Uses the trophy with id 14 from TrophyTracker.ById as the sample, whatever the player
        // has unlocked.
        Add(Card(SymbolRegular.Flash20, T("Try it"), T("Shows a sample notification and plays the sound"),
            SmallButton(T("Test"), SymbolRegular.Trophy24, (_, _) => TrophyToast.Announce(TrophyTracker.ById[14]), ControlAppearance.Secondary), out _), banner);
        Body.Children.Add(banner);
        // Sets the banner's first visibility, because the toggle only calls Apply when the value
        // changes.
        Apply();

        Group(T("Progress"));
        Add(Card(SymbolRegular.Folder20, T("Trophy log"), "",
            IconButton(SymbolRegular.Open20, T("Open the saves folder"), (_, _) => Paths.OpenFolder(GameEnvironment.UserDir(S))), out _logHint));
        Add(Card(SymbolRegular.ArrowReset24, T("Reset trophy progress"), T("Starts trophies and completion over, for a fresh run. The old log is kept as a backup"),
            SmallButton(T("Reset…"), SymbolRegular.ArrowReset24, (_, _) => ResetProgress(), ControlAppearance.Secondary), out _));

        // Any change the tracker reports rebuilds the displayed numbers, whether or not the page
        // is visible.
        Ws.TrophiesChanged += Refresh;
    }

    // ── data ───────────────────────────────────────────────────────────────

    private void ResetProgress()
    {
        // With nothing unlocked there is nothing to back up or clear, so the user is told and no
        // confirmation is asked.
        if (Ws.Trophies.Count == 0) { Prompt.Tell(T("Reset trophy progress"), T("There is no trophy progress to reset.")); return; }
        if (!Prompt.Confirm(T("Reset trophy progress"),
                $"{Localization.F($"All {Ws.Trophies.Count} unlocked trophies and the completion rate start over. Your saves are not touched, ")}" +
                T("and the current trophy log is kept as a backup in the saves folder."),
                T("Reset"))) return;
        try
        {
            // Reset returns the backup's path, or null when no backup was written; the log line
            // differs accordingly.
            var backup = Ws.Trophies.Reset();
            Ws.Log(backup == null ? T("Trophy progress reset.") : T("Trophy progress reset. Backup: ") + backup, LogLevel.Good);
        }
        catch (Exception ex) { Ws.Log($"{T("Could not reset trophy progress: ")}{ex.Message}", LogLevel.Bad); }
        // Runs after success or failure alike, so the page always matches whatever state the
        // tracker is left in.
        Refresh();
    }

    private void ChooseSound()
    {
        // The filter accepts more extensions (AAC, WMA) than the card's subtitle lists.
        var dialog = new OpenFileDialog { Title = T("Trophy sound"), Filter = T("Sound files|*.wav;*.mp3;*.mp4;*.m4a;*.aac;*.wma") };
        if (dialog.ShowDialog() != true) return;
        S.Set("trophy_sound_file", dialog.FileName);
        Ws.SaveSoon();
        // Plays the new file at the current volume as an immediate preview.
        Chime.Play(S.Int("trophy_volume"), dialog.FileName);
    }

    static System.Windows.Controls.ProgressBar Bar(double height)
    {
        // The range is 0 to 1, so callers assign fractions directly, such as Completion or
        // earned/total.
        var bar = new System.Windows.Controls.ProgressBar { Height = height, Minimum = 0, Maximum = 1 };
        bar.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        return bar;
    }

    /// <summary>
    /// Puts the name on the left and the count on the right in the same grid cell, with a thin bar
    /// below; the out parameters let the constructor store the text and bar in its readonly fields.
    /// </summary>
    static StackPanel Part(string name, out TextBlock text, out System.Windows.Controls.ProgressBar bar)
    {
        var panel = new StackPanel { Margin = new(0, 0, 18, 0) };
        var head = new System.Windows.Controls.Grid();
        head.Children.Add(Text(name, "Muted"));
        text = Text("", "Faint"); text.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        head.Children.Add(text);
        panel.Children.Add(head);
        bar = Bar(5); bar.Margin = new(0, 6, 0, 0);
        panel.Children.Add(bar);
        return panel;
    }

    /// <summary>
    /// The support check is started without awaiting, so showing the page is not held up by file
    /// access or by running the probe.
    /// </summary>
    public override void OnShown() { Refresh(); CheckSupportAsync(); }

    private async Task CheckSupportAsync()
    {
        var probe = Path.Combine(Paths.BinariesDir, "bb-probe.exe");
        var log = Ws.Trophies.LogPath;
        // The static cache is read on the UI thread, and the snapshot is what the background work
        // compares against.
        var cached = _probeChecked;
        var (reports, hasLog) = await Task.Run(() =>
        {
            var info = new FileInfo(probe);
            bool r;
            // A missing probe counts as not reporting, without touching the cache.
            if (!info.Exists) r = false;
            else if (cached is { } c && c.Exe == probe && c.Size == info.Length && c.Modified == info.LastWriteTimeUtc) r = c.Reports;
            else
            {
                // Runs the probe only on a cache miss, then stores the result with the size and
                // time it was checked against.
                r = TrophyTracker.RuntimeReportsTrophies(probe);
                _probeChecked = (probe, info.Length, info.LastWriteTimeUtc, r);
            }
            // The log's existence is also checked off the UI thread.
            return (r, File.Exists(log));
        });
        // Opens the bar only when both checks fail: a silent probe with an existing trophies.log
        // still has tracked progress, so the bar stays closed.
        _support.IsOpen = !reports && !hasLog;
        _support.Title = T("This build of the game does not report trophies");
        _support.Message = T("Its bb-probe.exe accepts unlocks silently, so nothing can be tracked. A build with trophy hooks ") +
            T("writes trophies.log, and the ") + T("launcher picks it up from there.");
    }

    private void Refresh()
    {
        var t = Ws.Trophies;
        // The hint names the current profile, so it is rewritten on every refresh in case the
        // profile has changed.
        SetHint(_logHint, Localization.F($"trophies.log in the saves folder of the {PlayerProfiles.Current(S)} profile: one line per unlock (id and time)"));

        // Completion is a fraction rounded to a whole percent, e.g. 0.25 gives "25%".
        _percent.Text = $"{t.Completion * 100:0}%";
        _count.Text = Localization.F($"{t.Count} of {TrophyTracker.All.Length} trophies");
        _points.Text = Localization.F($"{t.EarnedPoints} of {t.TotalPoints} points (weighted by grade, as on PlayStation)");
        _overall.Value = t.Completion;
        // Progress(false) counts the base game and Progress(true) the DLC, each as (earned,
        // total).
        var (b, bt) = t.Progress(false);
        var (d, dt) = t.Progress(true);
        _baseText.Text = $"{b} / {bt}"; _base.Value = (double)b / bt;
        _dlcText.Text = $"{d} / {dt}"; _dlc.Value = (double)d / dt;

        // The lists are rebuilt only when the filter or the unlocks have changed.
        var key = _filter + ":" + string.Join(",", t.Unlocked.OrderBy(p => p.Key).Select(p => $"{p.Key}@{p.Value}"));
        if (key == _shown) return;
        _shown = key;

        _grades.Children.Clear();
        // The fixed order sets the column order of the tally, from highest grade to lowest.
        foreach (Grade grade in new[] { Grade.Platinum, Grade.Gold, Grade.Silver, Grade.Bronze })
        {
            var all = TrophyTracker.All.Where(x => x.Grade == grade).ToList();
            var done = all.Count(x => t.Unlocked.ContainsKey(x.Id));
            var badge = new SymbolIcon { Symbol = SymbolRegular.Trophy24, Filled = true, FontSize = 18, Foreground = GradeBrush(grade) };
            var count = Text($"{done} / {all.Count}", "StatValue"); count.Margin = new(8, 0, 0, 0);
            var label = Text(Trophy.GradeName(grade), "StatLabel");
            var cell = new StackPanel();
            cell.Children.Add(label);
            cell.Children.Add(Row(badge, count));
            _grades.Children.Add(cell);
        }

        _list.Children.Clear();
        foreach (var trophy in TrophyTracker.All)
        {
            // `at` is the unlock time in Unix seconds, shown below in local time.
            var earned = t.Unlocked.TryGetValue(trophy.Id, out var at);
            if (_filter == "earned" && !earned) continue;
            if (_filter == "locked" && earned) continue;

            var detail = trophy.Description + (trophy.Dlc ? T("  ·  The Old Hunters") : "");
            var when = Text(!earned ? T("Locked") : DateTimeOffset.FromUnixTimeSeconds(at).LocalDateTime.ToString("d MMM yyyy, HH:mm"),
                earned ? "Muted" : "Faint");
            when.VerticalAlignment = System.Windows.VerticalAlignment.Center; when.TextAlignment = System.Windows.TextAlignment.Right; when.MinWidth = 130;

            var row = Card(SymbolRegular.Trophy24, trophy.Name, detail, when, out var subtitle);
            var icon = row.Icon; row.ShowIcon = true;
            SetHint(row.Hint, detail);
            icon.Filled = earned;
            // Locked trophies take the theme's tertiary text brush instead of a grade colour,
            // together with reduced opacity.
            icon.Foreground = earned ? GradeBrush(trophy.Grade) : (System.Windows.Media.Brush)FindResource("TextFillColorTertiaryBrush");
            row.Opacity = earned ? 1 : 0.62;
            var picture = TrophyIcons.For(S, trophy.Id);
            // When a picture is found it replaces the symbol icon; the last argument is true for
            // locked trophies.
            if (picture != null) row.SetPicture(picture, 36, !earned);
            row.ToolTip = Localization.F($"{Trophy.GradeName(trophy.Grade)} · {trophy.Points} points");
            _list.Children.Add(row);
        }

        // The list can only end up empty under the "earned" or "locked" filter, so anything other
        // than "earned" here means every trophy is unlocked.
        if (_list.Children.Count == 0)
            _list.Children.Add(Text(_filter == "earned" ? T("No trophies earned yet.") : T("Every trophy is earned. Hats off!"), "Faint"));
    }

    /// <summary>
    /// Each grade's brush is built once and frozen, so it is immutable and can be shared by every
    /// row and every page instance.
    /// </summary>
    static System.Windows.Media.Brush GradeBrush(Grade grade)
    {
        if (!GradeBrushes.TryGetValue(grade, out var brush))
        {
            brush = new System.Windows.Media.SolidColorBrush(TrophyToast.GradeColor(grade));
            brush.Freeze();
            GradeBrushes[grade] = brush;
        }
        return brush;
    }
}
