using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>What one finished session amounted to, for the end-of-session summary.</summary>
public sealed class SessionStats
{
    public DateTime Started { get; } = DateTime.Now;
    /// <summary>Filled in by <see cref="Finish"/> once the game has exited.</summary>
    public TimeSpan Length { get; private set; }
    public double WorstFrameMs { get; private set; }
    public int Stutters { get; private set; }
    /// <summary>Gaps noted while a cutscene or loading screen was showing — not what a player feels mid-level.</summary>
    public int LoadingStutters { get; private set; }
    public double AverageFps => _fps.Count > 0 ? _fps.Average() : 0;
    public double LowestFps => _fps.Count > 0 ? _fps.Min() : 0;
    /// <summary>True once the game has printed frame statistics.</summary>
    public bool HasFrameStats => _sawFrameStats;
    /// <summary>The first and the last resident memory reading of the session.</summary>
    public long RamStartMiB { get; private set; }
    public long RamEndMiB { get; private set; }

    readonly List<double> _fps = new();
    /// <summary>
    /// Starting true discards the first frame reading, whose window began before any state was
    /// known.
    /// </summary>
    bool _inGame, _loading, _windowTouchedLoading = true;
    int _quietWindows;
    bool _sawFrameStats, _sawLoadingLine;
    int _frameStatsLines;
    static readonly Regex FrameStats = new(@"^Frame stats: ([\d.]+) FPS, worst frame ([\d.]+) ms", RegexOptions.Compiled);
    static readonly Regex Stall = new(@"^Stall: ([\d.]+) ms frame", RegexOptions.Compiled);
    static readonly Regex Memory = new(@"^Memory: game (\d+) MiB in RAM", RegexOptions.Compiled);

    /// <summary>Reads one line of the game's console log as it arrives.</summary>
    public void Observe(string line)
    {
        if (line.StartsWith("Loading: ", StringComparison.Ordinal))
        {
            _sawLoadingLine = true;
            // "begins" is tested before the digit check so it is never taken for an end line.
            if (line.StartsWith("Loading: begins", StringComparison.Ordinal)) { _loading = true; _windowTouchedLoading = true; return; }
            // A loading screen ended: skip the next reading too, as it may still cover it.
            if (line.Length > 9 && line[9] is >= '0' and <= '9') { _loading = false; _quietWindows = 1; _windowTouchedLoading = true; return; }
            if (line.StartsWith("Loading: the first in-game frame", StringComparison.Ordinal)) { _inGame = true; return; }
        }
        else if (line.StartsWith("Frame stats: ", StringComparison.Ordinal))
        {
            var m = FrameStats.Match(line);
            if (m.Success)
            {
                _sawFrameStats = true; _frameStatsLines++;
                AssumeInGameForOldLogs();
                // A sample counts only in game, when its window never overlapped loading, and when
                // no skip is pending.
                if (_inGame && !_windowTouchedLoading && _quietWindows == 0) { _fps.Add(Num(m.Groups[1].Value)); WorstFrameMs = Math.Max(WorstFrameMs, Num(m.Groups[2].Value)); }
                // The skip only counts down outside loading.
                if (!_loading && _quietWindows > 0) _quietWindows--;
                // The next window starts out marked if loading is still on.
                _windowTouchedLoading = _loading;
                return;
            }
        }
        else if (line.StartsWith("Memory: game ", StringComparison.Ordinal))
        {
            var m = Memory.Match(line);
            if (m.Success)
            {
                RamEndMiB = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // Zero marks "no reading yet". A first reading of 0 MiB would be replaced by the
                // next one.
                if (RamStartMiB == 0) RamStartMiB = RamEndMiB;
                return;
            }
        }
        else if (line.StartsWith("Stall: ", StringComparison.Ordinal))
        {
            var m = Stall.Match(line);
            if (m.Success)
            {
                AssumeInGameForOldLogs();
                // A stall before the first in-game frame, during loading or in a skipped window
                // counts as a loading stutter.
                if (_inGame && !_loading && _quietWindows == 0) { Stutters++; WorstFrameMs = Math.Max(WorstFrameMs, Num(m.Groups[1].Value)); }
                else LoadingStutters++;
                return;
            }
        }
    }

    /// <summary>Logs without loading lines count as in-game after twelve frame readings.</summary>
    void AssumeInGameForOldLogs()
    {
        // Without any "Loading:" lines there is no in-game signal, so frame-statistics readings
        // are used instead.
        if (!_sawLoadingLine && _frameStatsLines >= 12) _inGame = true;
    }

    /// <summary>Call once, when the game process has ended.</summary>
    public void Finish() => Length = DateTime.Now - Started;

    /// <summary>Playing time, with frame-time notes when the game wrote them.</summary>
    public string Summary => Duration(Length)
        + (HasFrameStats
            ? Localization.F($" · {AverageFps:0} FPS average (lowest {LowestFps:0}) · worst frame {WorstFrameMs:0} ms · ")
                + (Stutters == 1 ? Localization.T("1 stutter") : Localization.F($"{Stutters} stutters"))
                + (LoadingStutters > 0 ? Localization.F($" (+{LoadingStutters} while loading)") : "")
            : " · turn on Frame statistics (Settings) for FPS and stutters")
        + (RamEndMiB > 0 ? Localization.F($" · RAM {RamStartMiB / 1024.0:0.0} → {RamEndMiB / 1024.0:0.0} GB") : "");

    /// <summary>
    /// For example, 1 h 5 min 30 s shows as "1 h 5 min", 90 s as "1 min", and a negative span as "0
    /// s".
    /// </summary>
    public static string Duration(TimeSpan time)
        => time.TotalHours >= 1 ? Localization.F($"{(int)time.TotalHours} h {time.Minutes} min")
         : time.TotalMinutes >= 1 ? Localization.F($"{(int)time.TotalMinutes} min")
         : Localization.F($"{Math.Max(0, (int)time.TotalSeconds)} s");

    /// <summary>Total playing time for one profile, stored in seconds in the settings file.</summary>
    public static TimeSpan Playtime(LauncherSettings s, string profile)
        => TimeSpan.FromSeconds(Math.Max(0, s.Int(Key(profile))));

    /// <summary>
    /// The stored total is an int, so it is capped at int.MaxValue seconds rather than overflowing.
    /// </summary>
    public static void AddPlaytime(LauncherSettings s, string profile, TimeSpan time)
        => s.Set(Key(profile), (int)Math.Min(int.MaxValue, Playtime(s, profile).TotalSeconds + time.TotalSeconds));

    /// <summary>
    /// Lowercasing keeps "Main" and "main" on one total.
    /// </summary>
    static string Key(string profile) => $"playtime.{profile.ToLowerInvariant()}";

    /// <summary>
    /// The invariant culture keeps "." as the decimal point whatever the system locale.
    /// </summary>
    static double Num(string value) => double.Parse(value, CultureInfo.InvariantCulture);
}
