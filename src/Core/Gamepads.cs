using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BloodborneLauncher.Core;

/// <summary>
/// The game controllers Windows sees, by the name each pad gives itself. Asked while the game holds
/// the pads, when the launcher's own pad reading is off; it only looks and never opens a pad for input.
/// </summary>
public static class Gamepads
{
    public sealed record Pad(string Name, bool Bluetooth);

    /// <summary>Every HID joystick and gamepad present. Empty off Windows.</summary>
    public static List<Pad> Detect()
    {
        var pads = new List<Pad>();
        if (!OperatingSystem.IsWindows()) return pads;
        HidD_GetHidGuid(out var hid);
        var set = SetupDiGetClassDevsW(ref hid, null, IntPtr.Zero, 0x12);   // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
        if (set == new IntPtr(-1)) return pads;
        try
        {
            var item = new InterfaceData { Size = Marshal.SizeOf<InterfaceData>() };
            for (var i = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hid, i, ref item); i++)
            {
                SetupDiGetDeviceInterfaceDetailW(set, ref item, IntPtr.Zero, 0, out var size, IntPtr.Zero);
                var detail = Marshal.AllocHGlobal(size);
                string path;
                try
                {
                    // SP_DEVICE_INTERFACE_DETAIL_DATA_W: its size field reads 8 on 64-bit, 6 on 32-bit.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (!SetupDiGetDeviceInterfaceDetailW(set, ref item, detail, size, out _, IntPtr.Zero)) continue;
                    path = Marshal.PtrToStringUni(detail + 4) ?? "";
                }
                finally { Marshal.FreeHGlobal(detail); }
                // No access rights asked: enough to read what the device is, even one another program holds.
                using var device = CreateFileW(path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (device.IsInvalid || !HidD_GetPreparsedData(device, out var parsed)) continue;
                // HIDP_CAPS opens with Usage, then UsagePage.
                var caps = new short[32];
                try { HidP_GetCaps(parsed, caps); } finally { HidD_FreePreparsedData(parsed); }
                // Generic desktop page (1): joystick (4) or gamepad (5).
                if (caps[1] != 1 || caps[0] is not (4 or 5)) continue;
                var name = new byte[256];
                var text = HidD_GetProductString(device, name, name.Length) ? Encoding.Unicode.GetString(name).Split('\0')[0].Trim() : "";
                // The Bluetooth HID services: classic, then Low Energy.
                var bluetooth = path.Contains("00001124-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase)
                    || path.Contains("00001812-0000-1000-8000-00805f9b34fb", StringComparison.OrdinalIgnoreCase);
                pads.Add(new Pad(text.Length > 0 ? text : Localization.T("Game controller"), bluetooth));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return pads;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct InterfaceData
    {
        public int Size;
        public Guid Class;
        public int Flags;
        public IntPtr Reserved;
    }

    [DllImport("hid.dll")]
    private static extern void HidD_GetHidGuid(out Guid guid);

    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetPreparsedData(SafeFileHandle device, out IntPtr data);

    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_FreePreparsedData(IntPtr data);

    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(IntPtr data, [Out] short[] caps);

    [DllImport("hid.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool HidD_GetProductString(SafeFileHandle device, [Out] byte[] buffer, int length);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid type, string? enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr device, ref Guid type, int index, ref InterfaceData data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr set, ref InterfaceData data, IntPtr detail, int size,
        out int required, IntPtr device);

    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint creation,
        uint flags, IntPtr template);
}
