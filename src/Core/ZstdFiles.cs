using System.Diagnostics;
using System.IO;

namespace BloodborneLauncher.Core;

/// <summary>
/// Zstd-packed game files. The flag says whether a boot uses the packer's
/// output.
/// </summary>
public static class ZstdFiles
{
    /// <summary>
    /// Only the latest started tool process is kept here. Busy and Stop act on it, and Run clears
    /// it once the tool exits.
    /// </summary>
    static Process? _running;

    public static string Packer => Path.Combine(Paths.BinariesDir, Paths.Program("bb-zstdpack"));
    public static bool Supported => File.Exists(Packer);

    /// <summary>The converted folder: the game folder's path with a "-zstd"
    /// suffix.</summary>
    public static string Dir(LauncherSettings s)
    {
        var g = GameEnvironment.GameDir(s);
        // Trailing separators are trimmed so the suffix joins the folder name, e.g. "C:\Games\BB\"
        // gives "C:\Games\BB-zstd", not a child folder. An empty game dir gives "".
        return g.Length == 0 ? "" : Path.GetFullPath(g).TrimEnd('\\', '/') + "-zstd";
    }

    /// <summary>How many files the folder holds, whether the pack finished,
    /// and the total size its manifest lists.</summary>
    public static (int count, bool done, long bytes) Summary(string dir)
    {
        int count = 0;
        bool done = false;
        long bytes = 0;
        try
        {
            if (dir.Length == 0) return (0, false, 0);
            foreach (var line in File.ReadLines(Path.Combine(dir, "bbzstd.manifest")))
                if (line.StartsWith("F\t", StringComparison.Ordinal))
                {
                    count++;
                    var cols = line.Split('\t');
                    // The size is the fifth tab column. A short or unparsable line still counts as
                    // a file but adds no bytes.
                    if (cols.Length > 4 && long.TryParse(cols[4], out var n)) bytes += n;
                }
                else if (line.StartsWith("DONE", StringComparison.Ordinal)) done = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing manifest or folder counts as an empty pack, so AddEnvironment keeps the
            // boot on the real files.
            return (0, false, 0);
        }
        return (count, done, bytes);
    }

    /// <summary>Names the converted folder to the boot. Off, safe mode next,
    /// or an empty pack leaves it on the real files.</summary>
    public static void AddEnvironment(LauncherSettings s, IDictionary<string, string> env)
    {
        if (!s.Bool("zstd_files") || s.Bool("safe_mode_next")) return;
        var d = Dir(s);
        if (Summary(d).count > 0) env["BB_ZSTD_DIR"] = d;
    }

    /// <summary>A pack or a check is in flight.</summary>
    public static bool Busy => _running is { HasExited: false };

    /// <summary>
    /// Write every file, then read every one back.
    /// </summary>
    public static async Task<(int code, string tail)> Convert(string game, string dir, Action<string> progress)
    {
        var (code, tail) = await Run("convert", game, dir, progress);
        // Verify runs only after a clean convert. The code and tail returned come from whichever
        // step ran last.
        if (code == 0) (code, tail) = await Run("verify", game, dir, progress);
        return (code, tail);
    }

    /// <summary>Removes the folder only where the pack's manifest marks it as
    /// its own.</summary>
    public static void Delete(string dir)
    {
        // Only what this pack made. A mistaken path must not take a game folder.
        if (dir.Length == 0 || !File.Exists(Path.Combine(dir, "bbzstd.manifest")))
            throw new IOException(dir + " has no bbzstd.manifest: not a converted-files folder");
        Directory.Delete(dir, true);
    }

    public static void Stop()
    {
        // Kill(true) ends the whole process tree. Errors from a process that has already exited
        // are ignored.
        try { _running?.Kill(true); } catch { }
    }

    static async Task<(int code, string tail)> Run(string verb, string game, string dir, Action<string> progress)
    {
        var start = new ProcessStartInfo(Packer)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // ArgumentList quotes each item, so a path with spaces stays one argument.
        foreach (var a in new[] { verb, "--game", game, "--out", dir }) start.ArgumentList.Add(a);
        using var p = Process.Start(start) ?? throw new IOException("bb-zstdpack did not start");
        _running = p;
        string tail = "";
        async Task Read(StreamReader r)
        {
            var buf = new char[4096];
            var line = new System.Text.StringBuilder();
            int n;
            // Either '\r' or '\n' ends a line. The empty piece between "\r\n" is skipped, and each
            // redraw made with '\r' is reported.
            while ((n = await r.ReadAsync(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++)
                    if (buf[i] == '\n' || buf[i] == '\r')
                    {
                        var s = line.ToString().Trim();
                        line.Clear();
                        if (s.Length > 0) { tail = s; progress(s); }
                    }
                    else line.Append(buf[i]);
            var rest = line.ToString().Trim();
            // Text after the last line break is still reported.
            if (rest.Length > 0) { tail = rest; progress(rest); }
        }
        // Both pipes are drained before waiting for exit, so a full pipe cannot stall the tool.
        await Task.WhenAll(Read(p.StandardOutput), Read(p.StandardError));
        await p.WaitForExitAsync();
        _running = null;
        return (p.ExitCode, tail);
    }
}
