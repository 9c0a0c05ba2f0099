using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>
/// Windows HDR (advanced colour) of each display. Read before the game starts, so a display the
/// game switched HDR off on can be switched back on once it has exited.
/// </summary>
public static class WindowsHdr
{
    /// <summary>An active display that can show HDR, by its adapter and target, and whether HDR is on.</summary>
    public sealed record Display(long Adapter, uint Target, bool On);

    /// <summary>The active displays that support HDR. Empty off Windows or when Windows can't say.</summary>
    public static List<Display> Displays()
    {
        var all = new List<Display>();
        if (!OperatingSystem.IsWindows() || GetDisplayConfigBufferSizes(ActivePaths, out var paths, out var modes) != 0) return all;
        // DISPLAYCONFIG_PATH_INFO is 72 bytes and DISPLAYCONFIG_MODE_INFO 64.
        var path = new byte[paths * 72];
        if (QueryDisplayConfig(ActivePaths, ref paths, path, ref modes, new byte[modes * 64], IntPtr.Zero) != 0) return all;
        for (var i = 0; i < paths; i++)
        {
            // The path's target part starts at byte 20: the adapter's LUID, then the target id.
            long adapter = BitConverter.ToInt64(path, i * 72 + 20);
            uint target = BitConverter.ToUInt32(path, i * 72 + 28);
            var info = Packet(9, 32, adapter, target);   // DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
            // Bit 0 of its value: supported; bit 1: on.
            if (DisplayConfigGetDeviceInfo(info) == 0 && (info[20] & 1) != 0)
                all.Add(new Display(adapter, target, (info[20] & 2) != 0));
        }
        return all;
    }

    /// <summary>Switches HDR back on where it was on in <paramref name="before"/> and is off now; the count it turned on.</summary>
    public static int Restore(List<Display> before)
    {
        var now = Displays();
        return before.Count(d => d.On && now.Contains(d with { On = false })
            && DisplayConfigSetDeviceInfo(Packet(10, 24, d.Adapter, d.Target, 1)) == 0);   // SET_ADVANCED_COLOR_STATE
    }

    /// <summary>A DISPLAYCONFIG device-info packet: type, size, adapter and target, then its value at byte 20.</summary>
    private static byte[] Packet(int type, int size, long adapter, uint target, int value = 0)
    {
        var packet = new byte[size];
        BitConverter.TryWriteBytes(packet.AsSpan(0), type);
        BitConverter.TryWriteBytes(packet.AsSpan(4), size);
        BitConverter.TryWriteBytes(packet.AsSpan(8), adapter);
        BitConverter.TryWriteBytes(packet.AsSpan(16), target);
        BitConverter.TryWriteBytes(packet.AsSpan(20), value);
        return packet;
    }

    private const uint ActivePaths = 2;   // QDC_ONLY_ACTIVE_PATHS

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint paths, [Out] byte[] pathInfo, ref uint modes,
        [Out] byte[] modeInfo, IntPtr topology);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo([In, Out] byte[] packet);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigSetDeviceInfo(byte[] packet);
}
