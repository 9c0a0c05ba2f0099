using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BloodborneLauncher.Core;

/// <summary>Checks before start that RAM plus page file can hold the game's memory pools. When
/// Windows manages the page file, what it can commit right now must hold the pools; with fixed
/// page files (or none) the whole need is weighed against what they promise.</summary>
public static class MemoryCheck
{
    /// <summary>
    /// 9152 + 1024 = 10176 MiB for a large scene with live resolution off, else 5056 + 1024 = 6080.
    /// </summary>
    public static long PoolMiB(IniFile ini) => (ini.Get("live_resolution", "") != "1" && LargeScene(ini)
        ? 9152            // a scene larger than 1080p with live resolution off
        : 5056)
        + 1024;

    /// <summary>
    /// 10176 + 3072 = 13248 MiB, or 9152 for the smaller pools.
    /// </summary>
    public static long NeededMiB(IniFile ini) => PoolMiB(ini) + 3072;

    /// <summary>Whether the scene the game renders (the output size over the upscaler preset's
    /// scale, in steps of 4) is larger than 1080p.</summary>
    static bool LargeScene(IniFile ini)
    {
        var (w, h) = Choices.OutputSize(ini.Get("output_res", "1920x1080"));
        // Exactly 1920x1080 output, or the taa upscaler, is never counted as a large scene.
        if ((w == 1920 && h == 1080) || ini.Get("upscaler", "fsr3") == "taa") return false;
        var scale = 1.0;
        if (ini.Get("upscaler", "fsr3") != "off")
        {
            int.TryParse(ini.Get("preset", "0"), out var preset);
            // An unparsable preset reads as 0 (scale 1.0); larger numbers use the last scale.
            scale = PresetScales[Math.Clamp(preset, 0, PresetScales.Length - 1)];
        }
        // 3840x2160 at preset 2 (1.7): 2260 x 1272, which is over 1080p; at preset 3 (2.0) it is
        // exactly 1920 x 1080, which is not.
        var sceneW = (long)Math.Round(w / scale / 4) * 4;
        var sceneH = (long)Math.Round(h / scale / 4) * 4;
        return sceneW * sceneH > 1920L * 1080;
    }
    static readonly double[] PresetScales = { 1.0, 1.5, 1.7, 2.0, 3.0 };

    [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>null when there is enough; otherwise the message to show. Best-effort: when the
    /// memory query fails it stays quiet rather than blame the player wrongly.</summary>
    public static string? Problem(IniFile ini)
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status)) return null;
        var (unknown, onDisk) = PageFile();
        if (unknown)
        {
            // Windows manages the page file (or its sizes could not be read): what it can
            // commit right now must hold the pools.
            var withFileMiB = (long)status.AvailPageFile >> 20;
            var poolMiB = PoolMiB(ini);
            if (withFileMiB >= poolMiB) return null;   // the pools fit with what Windows would provide
            return Localization.F($"The game takes about {poolMiB / 1024.0:0.#} GB of memory (RAM plus page file) at start, and Windows can give ") +
                Localization.F($"about {withFileMiB / 1024.0:0.#} GB right now: the game would not start (Windows error 1450).\n\n") +
                Localization.T("Close other programs (browsers, recorders), or turn Live resolution On (Display) or choose a lower ") +
                Localization.T("upscaler preset or output resolution: a scene up to 1080p needs about 4 GB less.");
        }
        var ramMiB = (long)status.TotalPhys >> 20;
        var fileMiB = (long)status.TotalPageFile >> 20;
        // Commit already in use: the commit limit minus what is still available.
        var inUseMiB = fileMiB - ((long)status.AvailPageFile >> 20);
        // 16384 MiB RAM with a 20480 MiB commit limit adds 4096, even if the registry lists less.
        var maximumMiB = Math.Max(onDisk, fileMiB - ramMiB);   // the fixed sizes, or what the commit limit adds to RAM
        // With 8192 MiB in use: 16384 + 4096 - 8192 = 12288, under 13248, so the warning shows.
        var promisedMiB = ramMiB + maximumMiB - inUseMiB;
        var neededMiB = NeededMiB(ini);
        if (promisedMiB >= neededMiB) return null;
        var offer = maximumMiB < 256 ? Localization.T("the page file is off")
            : Localization.F($"the page file is fixed at {maximumMiB / 1024.0:0.#} GB");
        return Localization.F($"The game needs about {neededMiB / 1024.0:0.#} GB of memory (RAM plus page file). With the programs open now, ") +
            Localization.F($"about {Math.Max(0, promisedMiB) / 1024.0:0.#} GB is left, because {offer}. Windows can run out during play, and the game then crashes.\n\n") +
            Localization.T("To fix it, set the page file to System managed size: Windows Settings › System › About › Advanced system settings › ") +
            Localization.T("Performance Settings › Advanced › Virtual memory › Change. Closing other programs also helps.");
    }

    /// <summary>What the page files can promise: unknown when the sizes cannot be read or Windows
    /// manages a file itself (listed as ?:\ or with a maximum of 0); otherwise the sum of the
    /// fixed maximums, 0 when there is none.</summary>
    static (bool Unknown, long OnDiskMiB) PageFile()
    {
        const string key = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
        try
        {
            using var memory = Registry.LocalMachine.OpenSubKey(key);
            if (memory?.GetValue("PagingFiles") is not string[] files) return (true, 0);
            long maximum = 0;
            foreach (var file in files.Where(f => !string.IsNullOrWhiteSpace(f)))
            {
                // <name> <initial MiB> <maximum MiB>
                var words = file.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words[0].StartsWith(@"?:", StringComparison.Ordinal)) return (true, 0);
                // A line without a readable maximum makes the whole answer unknown.
                if (words.Length < 3 || !long.TryParse(words[2], out var size)) return (true, 0);
                if (size == 0) return (true, 0);      // System managed on this drive
                maximum += size;
            }
            return (false, maximum);
        }
        catch { return (true, 0); }
    }

    // MEMORYSTATUSEX
    struct MemoryStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtended;
    }
}
