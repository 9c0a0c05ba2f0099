using Microsoft.Win32;

namespace BloodborneLauncher.Core;

/// <summary>
/// The PC the game runs on, as far as the best-settings advice goes: the graphics card, the main
/// screen and the memory. Zero or empty where a value could not be read.
/// </summary>
public sealed record Hardware(string Gpu, int ScreenWidth, int ScreenHeight, long RamBytes)
{
    /// <summary>"NVIDIA", "AMD", "Intel", or empty for a card not known.</summary>
    public string Vendor => VendorOf(Gpu);

    public bool Rtx => Gpu.Contains("RTX", StringComparison.OrdinalIgnoreCase);

    private static string VendorOf(string gpu)
    {
        bool Has(string word) => gpu.Contains(word, StringComparison.OrdinalIgnoreCase);
        return Has("NVIDIA") || Has("GeForce") ? "NVIDIA" : Has("AMD") || Has("Radeon") ? "AMD" : Has("Intel") ? "Intel" : "";
    }

    public string Summary => (Gpu.Length > 0 ? Gpu : Localization.T("Graphics card not detected"))
        + (ScreenWidth > 0 ? $", {ScreenWidth} × {ScreenHeight}" : "");

    private static Hardware? _detected;

    /// <summary>Read once, then kept: the card and the memory don't change while the launcher runs.</summary>
    public static Hardware Detect() => _detected ??= Read();

    private static Hardware Read()
    {
        long ram = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        if (!OperatingSystem.IsWindows()) return new("", 0, 0, ram);
        // Every display adapter, render-only ones too, so a laptop's NVIDIA or AMD card is named
        // over the Intel one that drives its screen.
        var gpus = new List<string>();
        try
        {
            using var adapters = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            foreach (var id in adapters?.GetSubKeyNames().Where(k => k.All(char.IsDigit)) ?? [])
            {
                using var adapter = adapters!.OpenSubKey(id);
                if (adapter?.GetValue("DriverDesc") is string name) gpus.Add(name.Trim());
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        var gpu = gpus.OrderBy(g => VendorOf(g) switch { "NVIDIA" => 0, "AMD" => 1, "Intel" => 2, _ => 3 }).FirstOrDefault() ?? "";
        var (width, height) = WindowsMonitors.Mode(null) ?? (0, 0);
        return new(gpu, width, height, ram);
    }

    public static readonly Choice[] Styles =
    [
        new(Localization.T("Best picture"), "quality", Localization.T("Renders close to the screen's own resolution: the sharpest picture, for a strong graphics card")),
        new(Localization.T("Balanced"), "balanced", Localization.T("A sharp picture at a steady frame rate: right for most PCs")),
        new(Localization.T("Smoothest"), "performance", Localization.T("Renders further below the screen's resolution: the steadiest frame rate, a little softer")),
    ];

    /// <summary>One proposed bbport.ini value, shown as From → To; Apply writes it.</summary>
    public sealed record Change(string Label, string From, string To, Action Apply);

    /// <summary>
    /// The output at the screen's size, DLSS on an RTX card (else the default FSR), and the quality
    /// preset for the style, one step lower for a weak card and for a screen above 1440p. With less than
    /// 16 GB of RAM (14 GiB usable) the rendered scene stays within 1080p, whose memory pools fit it
    /// (see MemoryCheck).
    /// Only values that differ from bbport.ini's are returned; nothing is written before Apply.
    /// </summary>
    public List<Change> Recommend(LauncherSettings settings, IniFile ini, string style)
    {
        var changes = new List<Change>();
        void Offer(string label, string key, string to, Choice[] names)
        {
            var from = ini.Get(key);
            string Name(string v) => names.FirstOrDefault(c => c.Value == v)?.Label ?? v;
            if (from != to) changes.Add(new Change(label, Name(from), Name(to), () => ini.Set(key, to)));
        }

        var (w, h) = Choices.OutputSize(ini.Get("output_res"));
        if (ScreenWidth >= 640 && ScreenHeight >= 360)
        {
            (w, h) = (ScreenWidth & ~1, ScreenHeight & ~1);
            Offer(Localization.T("Output resolution"), "output_res", $"{w}x{h}", Choices.OutputResolutions);
        }
        Offer(Localization.T("Upscaler"), "upscaler", Rtx ? "dlss" : IniFile.Defaults.First(d => d.Key == "upscaler").Value, Choices.Upscalers);

        var preset = style switch { "quality" => 1, "performance" => 3, _ => 2 };
        if (Vendor is "Intel" or "") preset++;
        if ((long)w * h > 2560L * 1440) preset++;
        double[] scales = [1.0, 1.5, 1.7, 2.0, 3.0];
        while (RamBytes < 14L << 30 && preset < 4 && w / scales[preset] * (h / scales[preset]) > 1920 * 1080) preset++;
        Offer(Localization.T("Quality preset"), "preset", Math.Min(preset, 4).ToString(), Choices.Presets);
        return changes;
    }
}
