using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace BloodborneLauncher.Core;

/// <summary>
/// Finds the processes a launch is made of: those started below a given one,
/// and the game processes running from one engine folder.
/// </summary>
internal static class ProcessTree
{
    /// <summary>
    /// This flag asks the snapshot for the process list. The id argument passed with it is 0.
    /// </summary>
    private const uint SnapProcess = 2;

    /// <summary>The processes below the given one, found from one snapshot of parent links.</summary>
    public static IEnumerable<Process> Descendants(int parent)
    {
        var links = new List<(int Id, int Parent)>();
        var snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
        // A failed snapshot returns the invalid-handle value -1, which yields no descendants.
        if (snapshot == -1)
        {
            return Array.Empty<Process>();
        }

        try
        {
            // The size field must be set before Process32FirstW, or the call fails.
            var entry = new Entry { size = (uint)Marshal.SizeOf<Entry>(), name = "" };
            if (Process32FirstW(snapshot, ref entry))
            {
                do
                {
                    links.Add(((int)entry.id, (int)entry.parent));
                }
                while (Process32NextW(snapshot, ref entry));
            }
        }
        finally
        {
            CloseHandle(snapshot);
        }

        var ids = new HashSet<int> { parent };
        while (true)
        {
            // Each pass adds only ids not yet collected. The set grows until a pass finds none, so
            // the loop ends even if parent links form a cycle.
            var grown = links.Where(e => ids.Contains(e.Parent) && !ids.Contains(e.Id))
                .Select(e => e.Id).ToArray();
            if (grown.Length == 0) { break; }
            ids.UnionWith(grown);
        }

        var result = new List<Process>();
        foreach (var id in ids.Where(id => id != parent))
        {
            // A process that exited after the snapshot makes GetProcessById throw
            // ArgumentException; such processes are skipped.
            try                      { result.Add(Process.GetProcessById(id)); }
            catch (ArgumentException) { }
        }
        return result;
    }

    /// <summary>The game processes running from one engine folder.</summary>
    public static Process[] GamesIn(string engine)
    {
        // The path is made full so it compares against MainModule.FileName. The comparison ignores
        // case, as Windows paths do.
        var expected = Path.GetFullPath(Path.Combine(engine, "out", "bb-probe.exe"));
        var found = new List<Process>();
        foreach (var p in Process.GetProcessesByName("bb-probe"))
        {
            try
            {
                if (string.Equals(p.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(p);
                    continue;
                }
            }
            // Finished between the lookup and this read, or not this user's to
            // open: either way it is not one to take or wait on.
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }

            // Processes that do not match are disposed here. The matched ones are returned, and
            // the caller owns them.
            p.Dispose();
        }
        return found.ToArray();
    }

    /// <summary>
    /// Field order and sizes must stay as they are, since the native call fills this struct in
    /// place. heap is pointer-sized, and name holds up to 260 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Entry
    {
        public uint size, usage, id;
        public nuint heap;
        public uint module, threads, parent;
        public int priority;
        public uint flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string name;
    }

    [DllImport("kernel32.dll")]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint id);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snapshot, ref Entry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snapshot, ref Entry entry);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
