/*
 * Downloads a gist through the GitHub API, takes the text of its "dungeons.json" file, validates
 * each glyph entry under the known category keys, and saves the entries that pass to a per-user
 * cache file. RefreshAsync drives this. It reuses the cache while the file is younger than MaxAge
 * and not empty. Otherwise it fetches through FetchAsync or an injected delegate, parses with
 * FromGist, and replaces the cache by writing a temporary file and moving it over the old one.
 * StartRefresh runs RefreshAsync on a background task, and the shared _busy flag lets only one
 * refresh run at a time. Every outcome is returned as a short status string rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BloodborneLauncher.Core;

/// <summary>
/// Community trade-table glyphs fetched from a gist.
/// Every entry is validated field by field; an entry with a malformed glyph,
/// description or record is dropped whole.
/// </summary>
public static class ChaliceGlyphDb
{
    public const string GistUrl = "https://api.github.com/gists/a29f699f4175bf315d9bd4baeebefb66";

    /// <summary>
    /// Only these keys of the dungeons object are read, in this order; each entry is tagged with
    /// the key it came from, and other keys are ignored.
    /// </summary>
    public static readonly string[] Categories =
        ["farming", "equipment", "bloodgems", "testing"];

    /// <summary>
    /// A record is stored as 2 * 124 = 248 lowercase hex characters; Validate zeroes every byte
    /// from NameAt (92) onward.
    /// </summary>
    public const int RecordBytes = 124;
    public const int NameAt = 92;
    /// <summary>
    /// Caps both the char count and the UTF-8 byte count of a stored description, including the
    /// "..." that Cut appends.
    /// </summary>
    public const int DescMax = 200;
    /// <summary>
    /// 4 MiB, checked while the reply streams in, not after.
    /// </summary>
    public const long MaxBytes = 4 * 1024 * 1024;
    /// <summary>
    /// A cache file whose last write time is newer than this, and which has at least one entry, is
    /// reused without fetching.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private static readonly HttpClient Http = MakeClient();
    /// <summary>
    /// 0 when idle, 1 while a StartRefresh task runs; it is only set and cleared through
    /// Interlocked.
    /// </summary>
    private static int _busy;

    public static string CachePath(string userDir) =>
        Path.Combine(userDir, "community", "chalice_glyphs.json");

    /// <summary>
    /// Returns 248 lowercase hex characters, or "" for any malformed value. In the string form,
    /// "0x", spaces and commas are removed anywhere, so "0x3F, 0x00, ..." collapses to "3f00..."
    /// and must then be exactly 248 hex digits.
    /// </summary>
    private static string Record(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            string s = (value.GetString() ?? "").Replace("0x", "").Replace(" ", "").Replace(",", "");
            return s.Length == 2 * RecordBytes && s.All(Uri.IsHexDigit) ? s.ToLowerInvariant() : "";
        }
        // The array form needs exactly 124 elements, each a number or a prefixed hex string; each
        // becomes two digits, e.g. 10 becomes "0a".
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() != RecordBytes) return "";
        var sb = new StringBuilder();
        foreach (var item in value.EnumerateArray())
        {
            int n;
            if (item.ValueKind == JsonValueKind.Number)
            {
                // A fractional number or one outside Int32 rejects the whole record.
                if (!item.TryGetInt32(out n)) return "";
            }
            else if (item.ValueKind == JsonValueKind.String)
            {
                // "0x3F", a bare hex number would slip through Uri.IsHexDigit.
                string t = item.GetString() ?? "";
                // A length of 3 or 4 allows one or two hex digits after the prefix, so "0x3" and
                // "0x3F" pass while "3F" and "0x100" fail.
                if (t.Length < 3 || t.Length > 4 || t[0] != '0' || t[1] is not ('x' or 'X')
                    || !t.Skip(2).All(Uri.IsHexDigit)) return "";
                n = int.Parse(t.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            else return "";
            // Catches numeric elements such as -1 or 300.
            if (n is < 0 or > 255) return "";
            sb.Append(n.ToString("x2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Requires 8 or 9 characters, all ASCII lowercase letters or digits; Validate trims and
    /// lowercases first, so uppercase input passes.
    /// </summary>
    private static bool GlyphOk(string g)
    {
        return g.Length is >= 8 and <= 9 && g.All(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9'));
    }

    /// <summary>
    /// Removes control characters other than whitespace, then joins the words with single spaces,
    /// e.g. "a\t\tb\n" becomes "a b".
    /// </summary>
    private static string Fold(string desc)
    {
        string stripped = new string(desc.Where(c => !char.IsControl(c) || char.IsWhiteSpace(c)).ToArray());
        // A null separator array makes Split break on every whitespace character.
        return string.Join(" ", stripped.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    // Text that fits is returned as is, cut text gets "..." and no dangling
    // space.
    private static string Cut(string desc)
    {
        // Example: 250 ASCII characters give n = 197, which is 197 bytes, so the result is 197
        // characters plus "..." = 200. Multi-byte text shrinks n one char at a time until the
        // prefix is at most 197 bytes.
        if (desc.Length <= DescMax && Encoding.UTF8.GetByteCount(desc) <= DescMax) return desc;
        int n = Math.Min(desc.Length, DescMax - 3);
        // The loop also steps back past a trailing high surrogate; TrimEnd can only shorten the
        // prefix further.
        while (n > 0 && (Encoding.UTF8.GetByteCount(desc.AsSpan(0, n)) > DescMax - 3
                         || char.IsHighSurrogate(desc[n - 1])))
            n--;  // never end on half an astral character
        return desc[..n].TrimEnd() + "...";
    }

    /// <summary>
    /// Category keys that are missing or not arrays are skipped without counting as dropped. A
    /// non-object root yields an empty cache and zero dropped. An entry is dropped and counted when
    /// its glyph is invalid or already seen, or when its bytes or desc is missing or malformed.
    /// Because seen spans all categories, the first occurrence of a glyph wins.
    /// </summary>
    public static (Cache, int dropped) Validate(JsonElement dungeons)
    {
        var glyphs = new List<Glyph>();
        var seen = new HashSet<string>();
        int dropped = 0;
        if (dungeons.ValueKind == JsonValueKind.Object)
            foreach (string cat in Categories)
                if (dungeons.TryGetProperty(cat, out var items) && items.ValueKind == JsonValueKind.Array)
                    foreach (var item in items.EnumerateArray())
                    {
                        bool isObj = item.ValueKind == JsonValueKind.Object;
                        string id = isObj && item.TryGetProperty("glyph", out var j)
                            && j.ValueKind == JsonValueKind.String
                            ? (j.GetString() ?? "").Trim().ToLowerInvariant() : "";
                        string desc = isObj && item.TryGetProperty("desc", out var y)
                            && y.ValueKind == JsonValueKind.String
                            ? Fold(y.GetString() ?? "") : "";
                        // A missing "bytes" property leaves rec empty, which drops the entry
                        // below.
                        string rec = isObj && item.TryGetProperty("bytes", out var r)
                            ? Record(r) : "";
                        // Zero desc would render the glyph with an empty
                        // tooltip, indistinguishable from unmarked items.
                        if (!GlyphOk(id) || seen.Contains(id) || rec.Length == 0 || desc.Length == 0) { dropped++; continue; }
                        seen.Add(id);
                        // Keeps the first 92 bytes (184 hex chars) and zero-fills the other 32
                        // bytes, so the length stays 248.
                        rec = rec[..(NameAt * 2)] + new string('0', (RecordBytes - NameAt) * 2);
                        glyphs.Add(new Glyph(id, cat, Cut(desc), rec));
                    }
        return (new Cache(glyphs), dropped);
    }

    // Null, not Empty, on malformed input: the refresh path keeps the old
    // cache, wiping it for a bad file would erase a good one.
    public static (Cache cache, int dropped)? FromGist(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var file = doc.RootElement.GetProperty("files").GetProperty("dungeons.json");
            // A truncated file carries partial content, so it is treated as malformed.
            if (file.TryGetProperty("truncated", out var tr) && tr.ValueKind == JsonValueKind.True) return null;
            if (!file.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String) return null;
            // The file content is itself JSON and is parsed as a second document.
            using var inner = JsonDocument.Parse(content.GetString()!);
            return Validate(inner.RootElement);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }

    private static HttpClient MakeClient()
    {
        // Requests time out after 15 seconds; the headers set a User-Agent and ask for the GitHub
        // JSON media type.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("nightwatch-launcher");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return client;
    }

    /// <summary>
    /// A non-success status throws from EnsureSuccessStatusCode. The body is read in 80 KiB chunks
    /// and decoded as UTF-8.
    /// </summary>
    public static async Task<string> FetchAsync()
    {
        using var reply = await Http.GetAsync(GistUrl, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        reply.EnsureSuccessStatusCode();
        await using var body = await reply.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // Refuse before buffering the whole thing, the cap is for memory.
            if (buffer.Length > MaxBytes) throw new InvalidDataException("reply too large");
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// Counts the elements of the cache file's "glyphs" array without checking them.
    /// </summary>
    private static int CachedCount(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("glyphs", out var g) && g.ValueKind == JsonValueKind.Array
                ? g.GetArrayLength() : 0;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed cache counts as empty.
            return 0;
        }
    }

    /// <summary>
    /// force skips the freshness check; fetch and now replace the network call and the clock. The
    /// possible results are "fresh n", "offline, cached n", "offline, none", "unusable", "cached n"
    /// with an optional dropped count, and "failed (type)".
    /// </summary>
    public static async Task<string> RefreshAsync(string userDir,
        bool force = false, Func<Task<string>>? fetch = null, DateTime? now = null)
    {
        try
        {
            string path = CachePath(userDir);
            DateTime clock = now ?? DateTime.UtcNow;
            try
            {
                // Example: a file written 3 days ago is reused, while one written 8 days ago is
                // refetched.
                if (!force && File.Exists(path) && clock - File.GetLastWriteTimeUtc(path) < MaxAge)
                {
                    int n = CachedCount(path);
                    if (n > 0) return $"fresh {n}";  // an empty cache refetches
                }
            }
            catch (IOException)
            {
                // Locked mtime, a refetch is still worth trying.
            }
            (Cache cache, int dropped)? result = null;
            // Any exception from the fetch delegate or from parsing leaves result null.
            try { result = FromGist(await (fetch ?? FetchAsync)().ConfigureAwait(false)); }
            catch (Exception)
            {
                // Cached list stays, launch and record must not fail on this.
            }
            // A failed fetch or a malformed gist only reports the existing cache; the file is not
            // touched.
            if (result is not { } found)
            {
                int n = CachedCount(path);
                return n > 0 ? $"offline, cached {n}" : "offline, none";
            }
            var (parsed, dropped) = found;
            // An empty validated list is not written, so a gist whose entries were all dropped
            // does not replace a good cache.
            if (parsed.Glyphs.Count == 0) return "unusable";
            try
            {
                // Writing to path + ".tmp" and then moving it with overwrite leaves the cache path
                // holding either the old content or the complete new content; the encoding writes
                // no BOM.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, parsed.ToJson(), new UTF8Encoding(false));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return "unusable";
            }
            return $"cached {parsed.Glyphs.Count}" + (dropped > 0 ? $" ({dropped} dropped)" : "");
        }
        catch (Exception e)
        {
            // Refresh is best effort, a failure is reported as text.
            return "failed (" + e.GetType().Name + ")";
        }
    }

    /// <summary>
    /// Returns at once. If a refresh is already running, the call does nothing, and a force request
    /// made then is not queued.
    /// </summary>
    public static void StartRefresh(string userDir, Action<string> log, bool force = false)
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // log runs on a thread-pool thread, and the finally clears _busy even when log throws.
            try { log("Community Chalice glyphs: " + await RefreshAsync(userDir, force).ConfigureAwait(false)); }
            catch (Exception)
            {
                // Log failure must not crash the launcher.
            }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }

    /// <summary>
    /// Rec holds 248 hex characters with the bytes after NameAt zeroed; Desc is already folded and
    /// cut.
    /// </summary>
    public sealed record Glyph(string Id, string Cat, string Desc, string Rec);

    public sealed record Cache(List<Glyph> Glyphs)
    {
        /// <summary>
        /// Writes {"version":1,"glyphs":[{glyph,cat,desc,rec},...]}, the shape CachedCount reads.
        /// The writer is disposed, and so flushed, before the stream is copied out.
        /// </summary>
        public string ToJson()
        {
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                w.WriteNumber("version", 1);
                w.WriteStartArray("glyphs");
                foreach (var glyph in Glyphs)
                {
                    w.WriteStartObject();
                    w.WriteString("glyph", glyph.Id);
                    w.WriteString("cat", glyph.Cat);
                    w.WriteString("desc", glyph.Desc);
                    w.WriteString("rec", glyph.Rec);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
