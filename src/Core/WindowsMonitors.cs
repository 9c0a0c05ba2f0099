using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>The monitors on the Windows desktop, for choosing the one the game opens on.</summary>
public static class WindowsMonitors
{
    /// <summary>Device is the name the setting keeps (\\.\DISPLAY2); Width and Height are its current mode.</summary>
    public sealed record Monitor(string Label, string Device, int Width, int Height);

    /// <summary>Every monitor attached to the desktop, in Windows' order. Empty off Windows.</summary>
    public static List<Monitor> All()
    {
        var all = new List<Monitor>();
        if (!OperatingSystem.IsWindows()) return all;
        var output = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
        for (uint i = 0; EnumDisplayDevicesW(null, i, ref output, 0); i++)
        {
            // Outputs with nothing attached to the desktop are skipped.
            if ((output.Flags & 1) == 0 || Mode(output.Name) is not var (width, height)) continue;
            // The monitor's own name sits one level down, under the output it is plugged into.
            var screen = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            var name = EnumDisplayDevicesW(output.Name, 0, ref screen, 0) ? screen.String : output.String;
            all.Add(new Monitor(Localization.F($"Monitor {all.Count + 1}: {name}"), output.Name, width, height));
        }
        return all;
    }

    /// <summary>The current mode of a display, or of the primary one for null; null when Windows gives none.</summary>
    internal static (int Width, int Height)? Mode(string? device)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // DEVMODEW: 220 bytes, dmSize at 68, dmPelsWidth and dmPelsHeight at 172 and 176.
        var mode = new byte[220];
        BitConverter.TryWriteBytes(mode.AsSpan(68), (short)mode.Length);
        return EnumDisplaySettingsW(device, -1, mode)   // -1: the current settings
            ? (BitConverter.ToInt32(mode, 172), BitConverter.ToInt32(mode, 176))
            : null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string String;
        public int Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Id;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Key;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevicesW(string? device, uint index, ref DisplayDevice info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsW(string? device, int mode, [In, Out] byte[] devMode);
}
