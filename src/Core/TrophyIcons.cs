/*
 * Finds the icon image for a trophy id by unpacking the PNG entries of the game's trophy archive
 * into a cache folder and returning the matching TROPnnn.PNG path, or null. For asks Folder for
 * the unpacked directory, and Folder calls Extract only when no finished cache exists. Folder
 * keeps the last game directory and its result in static fields, so repeated lookups for the same
 * game skip the disk. Extraction writes into a ".part" staging directory and renames it when done,
 * so a half-written folder is never used as the cache.
 */
namespace BloodborneLauncher.Core;

public static class TrophyIcons
{
    static string _game = "";
    static string? _folder;

    public static string? For(LauncherSettings s, int id)
    {
        string? folder = Folder(GameEnvironment.GameDir(s));
        if (folder is null)
            return null;

        string path = Path.Combine(folder, $"TROP{id:000}.PNG");
        return File.Exists(path) ? path : null;
    }

    static string? Folder(string game)
    {
        if (game == _game)
            return _folder;

        // Recorded before the work, so a failure is remembered too: later calls for the same
        // directory return null at once and do not retry.
        _game = game;
        _folder = null;

        try
        {
            var trp = new FileInfo(Path.Combine(game, "sce_sys", "trophy", "trophy00.trp"));
            if (game.Length == 0 || !trp.Exists)
                return null;

            // The folder name is the archive size and write time in hex, for example 4096 bytes
            // gives "1000-…", so a replaced archive gets a fresh cache.
            string cache = Path.Combine(Paths.ConfigDir, "trophy-icons", $"{trp.Length:x}-{trp.LastWriteTimeUtc.Ticks:x}");
            if (!File.Exists(Path.Combine(cache, "TROP000.PNG")))
            {
                string staging = cache + ".part";
                if (Directory.Exists(staging))
                    Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);

                // Zero usable entries leaves the staging folder behind; the next attempt deletes
                // it first.
                if (Extract(File.ReadAllBytes(trp.FullName), staging) == 0)
                    return null;
                if (Directory.Exists(cache))
                    Directory.Delete(cache, true);

                Directory.Move(staging, cache);
            }

            _folder = cache;
        }
        catch (Exception)
        {
        }

        return _folder;
    }

    static int Extract(byte[] data, string into)
    {
        static ulong Be(byte[] d, int at, int bytes)
        {
            ulong v = 0;
            for (int i = 0; i < bytes; i++)
                v = (v << 8) | d[at + i];
            return v;
        }

        const int header = 96;
        if (data.Length < header || Be(data, 0, 4) != 0xDCA24D00u)
            return 0;

        int count = (int)Be(data, 16, 4);
        int entrySize = (int)Be(data, 20, 4);
        // Each entry needs at least 48 bytes (32 for the name, then an 8-byte offset and an 8-byte
        // size), and the whole entry table must fit inside the data.
        if (count <= 0 || count > 4096 || entrySize < 48 || header + (long)count * entrySize > data.Length)
            return 0;

        int written = 0;
        for (int i = 0; i < count; i++)
        {
            int e = header + i * entrySize;
            int end = Array.IndexOf(data, (byte)0, e, 32);
            string name = System.Text.Encoding.ASCII.GetString(data, e, (end < 0 ? e + 32 : end) - e);
            ulong offset = Be(data, e + 32, 8);
            ulong size = Be(data, e + 40, 8);

            // Entries are skipped unless they are named .PNG, lie fully inside the archive, start
            // with the first two PNG signature bytes, and have a name with no invalid file-name
            // characters.
            if (!name.EndsWith(".PNG", StringComparison.OrdinalIgnoreCase)
                || offset + size > (ulong)data.Length || size < 8
                || data[offset] != 0x89 || data[offset + 1] != 0x50
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                continue;

            File.WriteAllBytes(Path.Combine(into, name), data.AsSpan((int)offset, (int)size).ToArray());
            written++;
        }
        return written;
    }
}
