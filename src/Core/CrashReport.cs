using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Turns the game's exit code into the support snippet a user can paste without reading the log:
/// what the version is, what the hardware is, what the settings were, what killed the game in plain
/// words, and the tail of the session log with repeated lines folded.
/// </summary>
public static class CrashReport
{
    /// <summary>The settings a support thread always needs to know, in the order they are written out.</summary>
    private static readonly string[] Experimental =
    {
        "exp_vram_cleanup", "exp_vram_over_budget", "exp_keep_gpu_textures",
        "exp_frame_pacing", "exp_vram_budget", "exp_thread_priority",
        "exp_sleep_spin", "exp_async_pipelines", "exp_occlusion",
        "exp_fast_draws", "exp_compile_skip", "exp_fast_loading",
        "exp_hot_pages", "exp_sfx_workaround", "exp_camera_easing",
        "exp_sharp_ui"
    };

    /// <summary>The fault line carries <c>Host fault</c> or <c>Guest fault</c>, a code, and the address.</summary>
    private static readonly System.Text.RegularExpressions.Regex FaultLine = new(
        "^(Host|Guest) fault 0x([0-9a-fA-F]{8}) at ([^,\\s]+)", RegexOptions.Compiled);

    /// <summary>
    /// The engine prints its own exit code, which can be negative. The last such line wins over the
    /// code the process returned.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ExitLine = new(
        "bb-probe exited with code (-?\\d+)", RegexOptions.Compiled);

    /// <summary>`Memory: game MiB in RAM (committed, peak) ; PC MiB of RAM free, commit left`.</summary>
    private static readonly System.Text.RegularExpressions.Regex MemoryLine = new(
        "^Memory: game (\\d+) MiB in RAM \\((\\d+) MiB committed, peak (\\d+) MiB\\); PC (\\d+) of (\\d+) MiB free, (\\d+) MiB commit left", RegexOptions.Compiled);

    /// <summary>One sentence about <paramref name="code"/>: the cause found in the session log, a note when
    /// Windows was low on memory, and a note about OptiScaler when the GPU device was lost with it loaded.</summary>
    public static string Explain(int code)
    {
        // Only the last 120 lines are searched, so a cause logged earlier in a long session is not
        // seen here.
        var tail = Tail(GameRunner.SessionLog, 120).ToList();

        // EngineCode prefers the number the engine printed and turns negative codes into unsigned
        // 32-bit values, so the hex cases in Cause can match.
        var text = Cause(tail, EngineCode(tail, code));
        var memory = LowMemory(tail);
        if (memory is not null) text += " " + memory;

        // A lost GPU device with OptiScaler loaded: name it and what to change.
        if (tail.Any(DeviceLost))
        {
            // The OptiScaler note is added only when the log names a loaded version; a lost device
            // without it gets no extra text.
            var version = OptiScalerVersion();
            if (version is not null)
            {
                var frameGeneration = OptiScalerFrameGeneration();
                text += " " + (frameGeneration is not null
                    ? Localization.F($"OptiScaler {version} was loaded with its own frame generation on ({frameGeneration}); on Vulkan it runs through a D3D12 bridge that loses the GPU. Set Frame Generation to none in OptiScaler's menu (FGOutput=nofg in OptiScaler.ini) and use the launcher's frame generation instead.")
                    : Localization.F($"OptiScaler {version} was loaded: it hooks the game's GPU submissions and runs DLSS itself. Keep Engine › OptiScaler compatibility on; if the crash comes back, take OptiScaler's files out of engine\\out to rule it out."));
            }
        }

        return text;
    }

    /// <summary>
    /// The lost-device report comes in three spellings; only the lowercase "device lost" form is
    /// matched case-insensitively.
    /// </summary>
    private static bool DeviceLost(string line) =>
        line.Contains("DEVICE_LOST", StringComparison.Ordinal) || line.Contains("device lost", StringComparison.OrdinalIgnoreCase)
        || line.Contains("ErrorDeviceLost", StringComparison.Ordinal);

    /// <summary>OptiScaler's frame generation mode from the first log line that reports it on, or null.</summary>
    private static string? OptiScalerFrameGeneration()
    {
        // This reads the whole log rather than the 120-line tail, because the OptiScaler lines
        // come from startup.
        foreach (var line in Tail(GameRunner.SessionLog, int.MaxValue))
            if (line.StartsWith("OptiScaler: its frame generation is on (FGOutput=", StringComparison.Ordinal))
                return line["OptiScaler: its frame generation is on (FGOutput=".Length..].Split(' ')[0];
        return null;
    }

    /// <summary>The loaded OptiScaler version from the session log (with its leading "v"), or null.</summary>
    private static string? OptiScalerVersion()
    {
        foreach (var line in Tail(GameRunner.SessionLog, int.MaxValue))
        {
            // Slicing at the end of "OptiScaler " keeps the leading "v": "OptiScaler v0.7.1
            // loaded" gives "v0.7.1".
            int at = line.IndexOf("OptiScaler v", StringComparison.Ordinal);
            if (at >= 0 && line.Contains(" loaded", StringComparison.Ordinal))
                return line[(at + "OptiScaler ".Length)..].Split(' ')[0];
            if (line.StartsWith("OptiScaler: ", StringComparison.Ordinal) && line.Contains(" loaded as ", StringComparison.Ordinal))
                return line["OptiScaler: ".Length..].StartsWith('v') ? line["OptiScaler: ".Length..].Split(' ')[0] : "";
        }
        return null;
    }

    /// <summary>
    /// Checks run in order and the first match wins, so specific memory and file causes come before
    /// the generic lost device, Critical and fault verdicts.
    /// </summary>
    private static string Cause(List<string> tail, long code)
    {
        // This is a case-insensitive substring test over every tail line.
        bool Has(string text) => tail.Any(l => l.Contains(text, StringComparison.OrdinalIgnoreCase));

        // Windows could not give the game its memory pool at start.
        if (Has("creating the memory pool section") || Has("mapping the memory pool"))
            return Localization.T("Windows could not give the game its memory at start (about 10 GB for a scene above 1080p, else 6 GB, ")
                 + Localization.T("RAM plus page file). A game left running in the background holds it: end bb-probe.exe in Task Manager ")
                 + Localization.T("(Details) or restart the PC. Otherwise set the page file to System managed size (Windows Settings › System › About › ")
                 + Localization.T("Advanced system settings › Performance Settings › Advanced › Virtual memory › Change), close other ")
                 + Localization.T("programs, or turn Live resolution On (Display) or choose a lower upscaler preset: a scene up to 1080p needs about 4 GB less.");

        // The game's own files are missing from its folders (dvdroot_ps4\shader and dvdroot_ps4\other).
        if (Has("gxshader.shaderbnd.dcx) -> not found") || Has("systex.tpf.dcx) -> not found"))
            return Localization.T("The game's own files are missing (dvdroot_ps4\\shader, dvdroot_ps4\\other): the game folder is incomplete. ")
                 + Localization.T("Turn Mods off and start again; if it still crashes, dump or extract the game again (base game plus the 1.09 update).");

        // A file the game asked for did not load.
        if (Has("FileTransferTask.cpp"))
            return Localization.T("The game could not load one of its files and stopped itself (FileTransferTask). A damaged or incomplete game ")
                 + Localization.T("folder does this: dump or extract the game again (base game plus the 1.09 update), keep it out of OneDrive, and ")
                 + Localization.T("turn Mods off to rule them out. A \"Runtime: reading ... failed\" line in the log names the file.");

        // Precise frame pacing is named because this race shows up more often with it on.
        if (Has("Out of order flip IRQ"))
            return Localization.T("A frame reached the screen out of order (a timing race in the engine; Precise frame pacing makes it likelier).");

        // The game's own memory pool filled up.
        if (Has("the game's memory pool is full"))
            return Localization.T("The game ran out of its memory pool: a patch from Mods → Third-party patches enlarges the game's memory ")
                 + Localization.T("(a resolution patch above 1080p, for example). Turn it off and choose the resolution in Display → Output resolution instead.");

        // Windows had no memory left to give the engine.
        if (Has("Runtime: FATAL: Windows cannot commit") || Has("uncaught C++ exception St9bad_alloc"))
            return Localization.T("Windows had no memory left for the game (RAM plus page file). Let Windows manage the page file size ")
                 + Localization.T("(System › About › Advanced system settings › Performance › Advanced › Virtual memory) on a drive with 20 GB ")
                 + Localization.T("free, close other programs, and on a graphics card with 8 GB or less turn off Highest model detail and frame generation.");

        // The GPU driver ran out of video or host memory.
        if (Has("ErrorOutOfDeviceMemory") || Has("ErrorOutOfHostMemory"))
            return Localization.T("The graphics card ran out of video memory. A lower output resolution or upscaler preset (Graphics), ")
                 + Localization.T("fewer texture or model mods, and closing other programs (browsers, recorders) leave it more room; ")
                 + Localization.T("keep \"Use more VRAM for textures\" off on cards with 4-6 GB.");

        // This comes after the out-of-memory checks, because a driver that ran out of memory often
        // reports a lost device as well.
        if (tail.Any(DeviceLost))
            return Localization.T("The graphics driver stopped responding: the GPU hung or lost the game's memory.");

        // A '<Critical>' line is the engine's own verdict; the line after it adds detail unless it is the stop itself.
        var critical = tail.FindLastIndex(l => l.Contains("<Critical>", StringComparison.Ordinal));
        if (critical >= 0)
        {
            // The text after the last '<Critical>' marker is the message itself.
            var message = tail[critical][(tail[critical].IndexOf("<Critical>", StringComparison.Ordinal) + "<Critical>".Length)..].Trim();
            // A Critical line at the end of the tail has no next line, so an empty string stands
            // in.
            var next = critical + 1 < tail.Count ? tail[critical + 1].Trim() : "";
            // A STOP line or the exit-code line repeats the stop rather than adding detail, so it
            // is left out.
            if (next.Length > 0 && !next.StartsWith("STOP:") && !next.Contains("exited with code"))
                message += " (" + next + ")";
            return Localization.T("The engine stopped on an internal check: ") + message;
        }

        // The last fault line is used. With none, matching "" fails and every fault branch below
        // is skipped.
        var failure = FaultLine.Match(tail.LastOrDefault(l => FaultLine.IsMatch(l)) ?? "");
        // "guest+0x" is 8 characters, so [8..] is the hex offset. The range includes its low end
        // and excludes its high end.
        if (failure.Success && failure.Groups[1].Value == "Guest" && failure.Groups[3].Value.StartsWith("guest+0x", StringComparison.Ordinal)
            && ulong.TryParse(failure.Groups[3].Value[8..], System.Globalization.NumberStyles.HexNumber, null, out var offset)
            && offset is >= 0x028CE7B0 and < 0x028CF580)
            return "The game crashed drawing an effect trail (" + failure.Groups[3].Value + "), a known crash on newer Intel CPUs. "
                 + "Turn on Graphics › Experimental › Effect trail crash fix: it stops this crash, and that kind of effect trail is no longer drawn.";

        // The game's main heap ran out while loading.
        if (failure.Success && failure.Groups[3].Value == "guest+0x518c6d")
            return Localization.F($"The game's main memory heap ran out while loading ({failure.Groups[3].Value}). Mods that replace or add game files use more of it; with them on, Nightwatch gives this heap 1 GiB. If it still happens, try once with mods off and send the log.");

        if (failure.Success)
        {
            // Group 1 is Host or Guest, group 3 the address text. The code in group 2 is read only
            // for Host faults.
            var (module, _, point) = (failure.Groups[1].Value, failure.Groups[2].Value, failure.Groups[3].Value);
            return module == "Guest"
                ? Localization.F($"The game's own code crashed ({point}), usually a rare timing race in the game.")
                : Localization.F($"The engine crashed in {point} ({Name(Convert.ToUInt32(failure.Groups[2].Value, 16))}).");
        }

        // Codes arrive unsigned: a process code of -1073741819 becomes 3221225477, which is
        // 0xC0000005. Anything above 0xFFFF is shown in hex.
        return code switch
        {
            0xC0000005 => Localization.T("The engine crashed on a bad memory access (0xC0000005)."),
            0xC0000409 => Localization.T("The engine stopped on a failed safety check (0xC0000409)."),
            0xC00000FD => Localization.T("The engine ran out of stack (0xC00000FD)."),
            23         => Localization.T("The engine stopped itself on an error (exit code 23); the report has the details."),
            _ when code > 0xFFFF => Localization.F($"The game closed unexpectedly (0x{code:X8})."),
            _ => Localization.F($"The game closed unexpectedly (exit code {code}).")
        };
    }

    /// <summary>
    /// Unknown codes fall back to their 8-digit hex form.
    /// </summary>
    private static string Name(uint code) => code switch
    {
        0xC0000005 => Localization.T("bad memory access"),
        0xC000001D => Localization.T("illegal instruction"),
        0xC0000094 => Localization.T("division by zero"),
        _ => $"0x{code:X8}"
    };

    /// <summary>The engine's exit code from its own printed number. Falls back to the code the process returned.</summary>
    private static long EngineCode(List<string> tail, int code)
    {
        var line = tail.LastOrDefault(l => ExitLine.IsMatch(l));
        // If the printed number does not parse as a long, the process code is used.
        long value = line is not null && ExitLine.Match(line) is { } m && long.TryParse(m.Groups[1].Value, out var n) ? n : code;
        // Masking to 32 bits turns -1073741819 into 0xC0000005; non-negative values pass
        // unchanged.
        return value >= 0 ? value : value & 0xffffffff;
    }

    /// <summary>When Windows had almost nothing left while the game ran (under 4% of RAM free, or under 1 GiB
    /// of commit left), name the low-memory suspect.</summary>
    private static string? LowMemory(List<string> tail)
    {
        var line = tail.LastOrDefault(l => l.StartsWith("Memory: game ", StringComparison.Ordinal));
        var m = line is null ? null : MemoryLine.Match(line);
        // If the log has no memory line, or the line does not fit the full pattern, no note is
        // added.
        if (m is null || !m.Success) return null;
        long pcFree = long.Parse(m.Groups[4].Value), pcTotal = long.Parse(m.Groups[5].Value), commitLeft = long.Parse(m.Groups[6].Value);
        // pcFree * 25 < pcTotal means under 4% free: with 16384 MiB total, 600 MiB free (600 * 25
        // = 15000) is low, 700 MiB is not.
        return pcFree * 25 < pcTotal || commitLeft < 1024
            ? Localization.F($"Windows was nearly out of memory ({pcFree} MiB of {pcTotal} MiB free, {commitLeft} MiB commit left): closing other programs or a larger page file helps.")
            : null;
    }

    /// <summary>The game's memory from the first to the last memory line of the session log, or null.</summary>
    private static string? RamTrend()
    {
        string? first = null, last = null;
        foreach (var line in Tail(GameRunner.SessionLog, int.MaxValue))
        {
            // The cheap prefix test runs first, so the regex only sees candidate lines.
            if (line.StartsWith("Memory: game ", StringComparison.Ordinal) && MemoryLine.IsMatch(line))
            {
                // Only the first match is kept here, while last moves on with every match, so a
                // single memory line fills both.
                first ??= line;
                last = line;
            }
        }
        if (first is null || last is null) return null;
        var start = MemoryLine.Match(first);
        var end = MemoryLine.Match(last);
        // Committed memory is shown as a start-to-end change; peak and the PC figures come from
        // the last line only.
        return Localization.F($"RAM: game {start.Groups[1].Value} MiB at the start, {end.Groups[1].Value} MiB at the end ")
             + Localization.F($"({start.Groups[2].Value} → {end.Groups[2].Value} MiB committed, peak {end.Groups[3].Value} MiB); ")
             + Localization.F($"PC {end.Groups[4].Value} of {end.Groups[5].Value} MiB free, {end.Groups[6].Value} MiB commit left");
    }

    public static string VersionLine => "Nightwatch Co-op " + Updater.CurrentLabel + ", engine " + (Updater.LocalEngine() ?? "unknown");

    /// <summary>The full snippet: version line, plain-language verdict, hardware, memory trend, graphics settings,
    /// mods, experimental settings, then the last <paramref name="logLines"/> of the log, with paths cleaned to %USERPROFILE%.</summary>
    public static string Build(LauncherSettings s, IniFile ini, int code, int logLines = 150)
    {
        var hw = Hardware.Detect();
        var sb = new StringBuilder();
        sb.AppendLine(VersionLine);
        var tail = Tail(GameRunner.SessionLog, 120).ToList();
        // The header shows the engine's code, but Explain works out its own and rereads the log.
        sb.AppendLine(Localization.F($"Exit code 0x{EngineCode(tail, code):X}: {Explain(code)}"));
        // The shift truncates to whole GiB: 17179869184 bytes gives 16, and just under 16 GiB
        // gives 15.
        sb.AppendLine(Localization.F($"{hw.Summary}, {hw.RamBytes >> 30} GB RAM, Windows {Environment.OSVersion.Version}"));
        if (RamTrend() is { } trend) sb.AppendLine(trend);
        sb.AppendLine(Localization.F($"Upscaler {ini.Get("upscaler", "")}, preset {ini.Get("preset", "")}, output {ini.Get("output_res", "")}, ")
                    + Localization.F($"FPS {s.Str("fps_mode")}, live resolution {ini.Get("live_resolution", "")}, mods {CuratedMods.Mode(s)}"));
        // k[4..] drops the "exp_" prefix: "exp_vram_cleanup" prints as "vram cleanup on" or "vram
        // cleanup off".
        sb.AppendLine(Localization.T("Experimental: ") + string.Join(", ", Experimental.Select(k => k[4..].Replace('_', ' ') + " " + (s.Bool(k) ? "on" : "off"))));
        sb.AppendLine();
        sb.AppendLine(Localization.F($"Last {logLines} lines of logs\\last_session.log (repeats folded):"));
        sb.AppendLine("```");
        // Fold immediate repetition (the fault line alone repeats thousands of times a session).
        var folded = new List<(string Text, int Count)>();
        // 2000 raw lines are read so that long runs of repeats still fill logLines folded entries.
        // A count covers only repeats within those 2000 lines.
        foreach (var line in Tail(GameRunner.SessionLog, 2000))
        {
            // Only adjacent equal lines fold; the same line after another one starts a new entry.
            if (folded.Count > 0 && folded[^1].Text == line) folded[^1] = (line, folded[^1].Count + 1);
            else folded.Add((line, 1));
        }
        // If the log has fewer folded entries than logLines, all of them are written.
        var from = Math.Max(0, folded.Count - logLines);
        foreach (var (line, count) in folded.Skip(from))
            sb.AppendLine(count > 1 ? Localization.F($"{line}  (x{count})") : line);
        sb.AppendLine("```");
        // Paths shortened so the snippet is safe to post.
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty profile path would make Replace throw. A path of three characters or fewer,
        // such as a bare drive root, would rewrite every path in the report.
        return profile.Length > 3 ? sb.ToString().Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase) : sb.ToString();
    }

    /// <summary>The last <paramref name="count"/> lines, keeping only that many in memory while reading.
    /// Another tool writing the log at the same moment cannot make this fail either.</summary>
    private static IEnumerable<string> Tail(string path, int count)
    {
        try
        {
            // Sharing read, write and delete lets the game keep writing, or even replace, the log
            // while it is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var queue = new Queue<string>();
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                queue.Enqueue(line);
                // Dropping the oldest line once the queue passes count keeps memory at count lines
                // however long the log is.
                if (queue.Count > count) queue.Dequeue();
            }
            // Reading finishes before the stream is disposed, so returning the queue is unaffected
            // by the using statements.
            return queue;
        }
        catch (Exception e)
        {
            // A read error becomes a single line of text, so the callers still get a report and
            // fall through to the exit-code verdict.
            return new[] { Localization.T("(the session log could not be read: ") + e.Message + ")" };
        }
    }
}
