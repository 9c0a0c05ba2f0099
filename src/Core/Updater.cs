using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>
/// Finds the launcher's releases on GitHub and installs one in place.
///
/// Two install shapes, chosen by the EXE itself:
///  - from a port package, it can replace the whole package (keeping the player's own files),
///  - anywhere else it is a single-file exe and can only replace itself.
///
/// Windows never deletes a file that is running, so replacing self renames the old one aside;
/// <see cref="CleanUp"/> removes the leftover at the next start.
/// </summary>
public static partial class Updater
{
    public const string Repository = "zenvilor/NightwatchCoop";

    /// <summary>The launcher itself: its name, then the file it shipped as before that name.</summary>
    public const string ExeName = "Nightwatch Co-op.exe";
    public static readonly string[] OldExeNames = ["Lantern Engine.exe", "Bloodborne Launcher.exe"];

    public static string ReleasesPage => $"https://github.com/{Repository}/releases";

    const string PackageFile = "package.json";

    /// <summary>The part of this build that decides whether it moves to another one.</summary>
    public static string EngineId { get; } = "nightwatch-coop-" + ReleaseVersion();

    /// <summary>
    /// The release's own version: the informational version without any +build tail,
    /// or <see cref="Current"/> when the build carries none.
    /// </summary>
    internal static string ReleaseVersion()
    {
        var full = typeof(Updater).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "";
        var plus = full.IndexOf('+');
        // The "+build" tail is dropped. With no informational version at all, the assembly version
        // from Current is used.
        return plus > 0 ? full[..plus] : full.Length > 0 ? full : Current.ToString();
    }

    /// <summary>What is mine to replace, or nothing when this build is not running from a port.</summary>
    public static string? OwnPackage
    {
        get
        {
            var port = Paths.DetectPortDir();
            var self = Environment.ProcessPath;
            // The exe's folder and the detected port are compared ignoring case and trailing
            // backslashes, so "C:\Port\" matches "C:\Port".
            return port != null && self != null &&
                   string.Equals(Path.GetDirectoryName(self)?.TrimEnd('\\'), port.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                ? port
                : null;
        }
    }

    /// <summary>
    /// The engine id the package in the port folder claims, read back from package.json.
    /// A package predating the launcher has none, which is how it is told apart from ones that do.
    /// </summary>
    public static string? LocalEngine()
    {
        try
        {
            var path = Path.Combine(Paths.PortDir, PackageFile);
            // A manifest that is missing or is not a JSON object yields null. The catch turns
            // unreadable or malformed files into null too.
            return !File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject m
                ? null
                : (string?)m["engine"];
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whether this build runs from a port whose package is on another engine.</summary>
    public static bool EngineOutdated => OwnPackage != null && LocalEngine() != EngineId;

    public static Version Current
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version ?? new(0, 0, 0);
            // This is normalized the same way as tag versions in TryVersion, so comparing a build
            // with its own release reads as equal.
            return new(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>
    /// The beta number this build carries in its own stamp, or 0 when it belongs to a
    /// stable release.
    ///
    /// A beta keeps the engine of the stable it came from, so the two stamps are real
    /// release numbers and say nothing about which one this is; comparing them the way
    /// releases compare must know that a beta sits after its parent and before the next
    /// stable, or a beta reads as an update to its own stable.
    /// </summary>
    public static int CurrentBeta { get; } = TryVersion(
        typeof(Updater).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "", out _, out var b) ? b : 0;

    /// <summary>
    /// Which channel a player sits on. The setting wins when it states one, and says nothing
    /// when the player has never chosen - so an existing install opens on the channel it was
    /// built from, and a stable install is never asked about betas it did not ask for.
    /// </summary>
    public static bool BetaChannel(LauncherSettings s) => s.Str("update_channel") switch
    {
        "beta" => true,
        "stable" => false,
        _ => CurrentBeta > 0,
    };

    /// <summary>
    /// That build as the player names it: v4.0.0 for a stable one, v4.0.0 beta 2 for a
    /// beta, the release's own writing of both.
    /// </summary>
    public static string CurrentLabel => Label(Current, CurrentBeta);

    /// <summary>
    /// A beta number of 200 prints as "beta 2", and 201 prints as "beta 2.1".
    /// </summary>
    public static string Label(Version version, int beta) =>
        beta <= 0 ? $"v{version}" : beta % 100 == 0 ? $"v{version} beta {beta / 100}" : $"v{version} beta {beta / 100}.{beta % 100}";

    /// <summary>
    /// Releases compare as having a beta number: none of them is the plainest way to name a
    /// point on the timeline, so a stable release sorts after every beta of the same version.
    /// </summary>
    public static int Compare(Version a, int betaA, Version b, int betaB)
    {
        var byVersion = a.CompareTo(b);
        if (byVersion != 0)
        {
            return byVersion;
        }
        // A stable release carries beta 0 but must rank after every beta of its version, so 0 is
        // lifted to the top rank. For example, 4.0.0 beta 200 against 4.0.0 stable compares 200
        // with int.MaxValue, so the stable one is newer.
        var rankA = betaA == 0 ? int.MaxValue : betaA;
        var rankB = betaB == 0 ? int.MaxValue : betaB;
        return rankA.CompareTo(rankB);
    }

    /// <summary>
    /// The newest release: GitHub's latest one, or with betas the newest of the recent
    /// releases that are not drafts.
    /// </summary>
    public static async Task<Release?> LatestAsync(bool beta = false)
    {
        using var http = Client(TimeSpan.FromSeconds(10));
        using var resp = await http.GetAsync(beta
            ? $"https://api.github.com/repos/{Repository}/releases?per_page=30"
            : $"https://api.github.com/repos/{Repository}/releases/latest");
        // The latest-release endpoint answers 404 when a repository has no published release,
        // which is read as no update.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        if (!beta) return Parse(doc.RootElement);
        Release? best = null;
        foreach (var obj in doc.RootElement.EnumerateArray())
        {
            // Drafts are skipped. GetBoolean throws if "draft" is present but not a boolean.
            if (obj.TryGetProperty("draft", out var d) && d.GetBoolean()) continue;
            if (Parse(obj) is { } r && (best == null || r.IsNewerThan(best.Version, best.Beta))) best = r;
        }
        return best;
    }

    /// <summary>
    /// Every release that has something to download, newest first - what the Install page lists,
    /// so a player can move forward or back without leaving the launcher.
    /// </summary>
    public static async Task<IReadOnlyList<Release>> AllAsync()
    {
        using var http = Client(TimeSpan.FromSeconds(15));
        using var resp = await http.GetAsync($"https://api.github.com/repos/{Repository}/releases?per_page=100");
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
        var found = new List<Release>();
        foreach (var obj in doc.RootElement.EnumerateArray())
        {
            if (obj.TryGetProperty("draft", out var d) && d.GetBoolean()) continue;
            if (Parse(obj) is { } r && (r.ZipUrl != null || r.ExeUrl != null)) found.Add(r);
        }
        // The arguments are swapped so the list sorts newest first.
        found.Sort((a, b) => Compare(b.Version, b.Beta, a.Version, a.Beta));
        return found;
    }

    /// <summary>
    /// Whether moving to <paramref name="release"/> means bringing its package too.
    ///
    /// The Install page needs the answer up front. A release without a launcher download, or
    /// one whose manifest cannot be compared, is offered with its package.
    /// </summary>
    public static async Task<bool> SwitchNeedsPackageAsync(Release release)
    {
        // Outside a port, or with no zip to fetch, only the exe can ever be replaced.
        if (OwnPackage == null || release.ZipUrl == null) return false;
        if (release.ExeUrl == null) return true;
        var engine = await RemoteEngineAsync(release);
        // An unknown remote engine, or one that differs from the local one, is treated as needing
        // the package.
        return engine == null || engine != LocalEngine();
    }

    /// <summary>Reads a GitHub release object, or nothing when its tag is not a version.</summary>
    private static Release? Parse(JsonElement root)
    {
        var tag = root.GetProperty("tag_name").GetString() ?? "";
        if (!TryVersion(tag, out var version, out var beta)) return null;

        string? exeUrl = null, zipUrl = null, packageUrl = null;
        long exeSize = 0, zipSize = 0;
        foreach (var asset in root.GetProperty("assets").EnumerateArray())
        {
            var name = asset.GetProperty("name").GetString() ?? "";
            var url = asset.GetProperty("browser_download_url").GetString();
            var size = asset.GetProperty("size").GetInt64();
            // The asset name is matched after its dots become spaces and " exe" goes back to
            // ".exe". An upload named "Nightwatch.Co-op.exe" therefore matches "Nightwatch
            // Co-op.exe".
            var spaced = name.Replace(".", " ").Replace(" exe", ".exe");
            // The current exe name always wins, even if it appears after an older name. An older
            // name is taken only while no exe has been found.
            if (spaced.Equals(ExeName, StringComparison.OrdinalIgnoreCase) ||
                exeUrl == null && OldExeNames.Any(old => spaced.Equals(old, StringComparison.OrdinalIgnoreCase)))
            {
                exeUrl = url;
                exeSize = size;
            }
            else if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && zipUrl == null)
            {
                zipUrl = url;
                zipSize = size;
            }
            else if (name.Equals(PackageFile, StringComparison.OrdinalIgnoreCase))
            {
                packageUrl = url;
            }
        }

        // The tag is used as the title when the release name is missing or empty.
        var title = root.TryGetProperty("name", out var n) && n.GetString() is { Length: > 0 } named ? named : tag;
        var notes = root.TryGetProperty("body", out var body) ? body.GetString() ?? "" : "";
        var page = root.GetProperty("html_url").GetString() ?? ReleasesPage;
        // RoundtripKind keeps the trailing Z as UTC so ToLocalTime converts it. A missing or
        // unparsable date leaves the default value.
        var published = root.TryGetProperty("published_at", out var p) && p.ValueKind == JsonValueKind.String &&
                        DateTime.TryParse(p.GetString(), null, DateTimeStyles.RoundtripKind, out var when)
            ? when.ToLocalTime()
            : default;
        return new Release(version, beta, tag, title, notes, page, exeUrl, zipUrl, packageUrl, exeSize, zipSize, published);
    }

    /// <summary>
    /// Reads a tag such as v4.0.0 or v4.0.0-beta.2 into its version and beta number:
    /// beta 2 is 200, beta 2.1 is 201, and a stable tag has 0.
    /// </summary>
    public static bool TryVersion(string tag, out Version version, out int beta)
    {
        var text = tag.Trim().TrimStart('v', 'V');
        var plus = text.IndexOf('+');
        if (plus > 0) text = text[..plus];

        beta = 0;
        var mark = text.IndexOf("-beta", StringComparison.OrdinalIgnoreCase);
        // The mark must come after some version text. A tag that starts with "-beta" keeps beta 0
        // and then fails to parse as a version.
        if (mark > 0)
        {
            // The text after "-beta" is split into a major and a minor beta number. "-beta.2"
            // gives 2 and nothing, so 200. "-beta.2.1" gives 201. A bare "-beta" has no usable
            // number, so it counts as beta 1, which is 100. A minor outside 1 to 99 is dropped to
            // 0, so it cannot spill into the next major.
            var parts = text[(mark + 5)..].TrimStart('.', '-', ' ').Split('.', '-', ' ', '+');
            var major = parts.Length > 0 && int.TryParse(parts[0], out var m) && m > 0 ? m : 1;
            var minor = parts.Length > 1 && int.TryParse(parts[1], out var k) && k > 0 && k < 100 ? k : 0;
            beta = major * 100 + minor;
        }

        // Everything from the first '-', '+' or space is cut off, leaving only the numeric part.
        // Version.TryParse needs at least two parts, so a lone "4" is tried as "4.0".
        var cut = text.IndexOfAny(['-', '+', ' ']);
        if (cut > 0) text = text[..cut];
        if (Version.TryParse(text.Contains('.') ? text : text + ".0", out var parsed))
        {
            version = new(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
            return true;
        }
        version = new(0, 0, 0);
        return false;
    }

    /// <summary>The engine id the release's own manifest claims, or nothing when it carries none.</summary>
    public static async Task<string?> RemoteEngineAsync(Release release)
    {
        if (release.PackageUrl == null) return null;
        try
        {
            using var http = Client(TimeSpan.FromSeconds(10));
            return JsonNode.Parse(await http.GetStringAsync(release.PackageUrl)) is JsonObject m ? (string?)m["engine"] : null;
        }
        catch
        {
            // Every failure becomes one message, and callers receive this exception, not null.
            // Null comes only from a release with no manifest.
            throw new InvalidOperationException(
                "Could not read the release manifest. Check your connection and try the update again.");
        }
    }

    /// <summary>Whether moving to this release means re-downloading the package, not just the exe.</summary>
    public static async Task<bool> NeedsPackageAsync(Release release)
    {
        if (OwnPackage == null || release.ZipUrl == null) return false;
        var engine = await RemoteEngineAsync(release);
        // A known remote engine decides the answer by itself. Without one, the package is needed
        // only for a pre-launcher local package and a release with no exe to fall back on.
        return engine != null ? engine != LocalEngine() : LocalEngine() == null && release.ExeUrl == null;
    }

    /// <summary>
    /// Installs a release and starts the new launcher.
    ///
    /// Returns what was skipped, for the few files that may stay behind - see the optional list.
    /// </summary>
    /// <param name="package">
    /// True replaces the whole engine; false replaces only the exe, which is all a cheap update ships,
    /// or all a non-port install can ship ever.
    /// </param>
    public static async Task<IReadOnlyList<string>> InstallAsync(
        Release release, bool package, IProgress<double>? progress = null)
    {
        var self = Environment.ProcessPath
            ?? throw new InvalidOperationException("Cannot tell where this launcher is.");
        var folder = Path.GetDirectoryName(self)!;

        // Download and extract directories are not removed on the success path - sweep the
        // ones earlier updates left behind.
        var tmp = Path.Combine(Path.GetTempPath(), "bbport-launcher-update");
        if (Directory.Exists(tmp))
        {
            foreach (var old in Directory.GetDirectories(tmp).Append(tmp))
            {
                try
                {
                    // The temp root itself is never deleted here. Only its subfolders and loose
                    // files are.
                    if (old == tmp) continue;
                    // A directory with backups inside is left alone: only that update can decide
                    // those have been removed
                    if (Directory.EnumerateDirectories(old, "*.backup", SearchOption.AllDirectories)
                        .Any(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Any()))
                        continue;
                    Directory.Delete(old, true);
                }
                catch { }
            }
            foreach (var file in Directory.GetFiles(tmp))
            {
                try { File.Delete(file); }
                catch { }
            }
        }
        var work = Path.Combine(tmp, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(work);
        var skipped = new List<string>();

        if (package)
        {
            // The game is checked before the download and again just before copying, because it
            // may have been started during the download.
            if (Process.GetProcessesByName("bb-probe").Length > 0)
                throw new InvalidOperationException("Close the game first: the update replaces the engine.");

            var zip = Path.Combine(work, "package.zip");
            await DownloadAsync(release.ZipUrl!, zip, release.ZipSize, progress);

            var root = await Task.Run(() =>
            {
                var unpacked = Path.Combine(work, "unpacked");
                Extract(zip, unpacked, skipped);
                var found = Directory.GetFiles(unpacked, ExeName, SearchOption.AllDirectories).FirstOrDefault()
                    ?? OldExeNames.Select(old => Directory.GetFiles(unpacked, old, SearchOption.AllDirectories).FirstOrDefault())
                        .FirstOrDefault(f => f != null)
                    ?? throw new InvalidOperationException("The package has no " + ExeName + ".");
                return Path.GetDirectoryName(found)!;
            });

            // Re-check right before anything is overwritten
            if (Process.GetProcessesByName("bb-probe").Length > 0)
                throw new InvalidOperationException("Close the game first: the update replaces the engine.");
            SdlPad.Unload();

            await Task.Run(() => CopyPackage(root, folder, self, skipped));
            // No CleanUp here: this process is still running from the file it would remove
            // - the next start sweeps it, while it cannot
        }
        else
        {
            var url = release.ExeUrl ?? throw new InvalidOperationException("This release has no launcher download attached.");
            var exe = Path.Combine(work, ExeName);
            await DownloadAsync(url, exe, release.ExeSize, progress);
            // A download that came back as an error page must not replace the launcher
            if (new FileInfo(exe).Length < 100_000)
                throw new InvalidOperationException("The download is too small to be the launcher.");
            await Task.Run(() => ReplaceSelf(self, exe));
            // No CleanUp here: this process is still running from the file it would remove
            // - the next start sweeps it, while it cannot
        }

        // Start the launcher that was just installed
        Process.Start(new ProcessStartInfo(self) { UseShellExecute = true, WorkingDirectory = folder });
        return skipped;
    }

    /// <summary>
    /// Package folders whose files are skipped, rather than failing the update, when they cannot
    /// be replaced.
    /// </summary>
    private static readonly string[] Optional;

    /// <summary>
    /// A path counts as optional when any of its segments equals an optional name, ignoring case.
    /// For example, "x/bbbridge/y.dll" is optional.
    /// </summary>
    private static bool IsOptional(string relative)
        => Optional.Any(o => relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains(o, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The message for a file that could not be replaced: almost always still in use, which a
    /// player can actually fix - a bare Win32 code gave them nothing to act on.
    /// </summary>
    private static Exception Blocked(string file, Exception e)
        => new InvalidOperationException(e.Message +
            $"\n\nSomething is holding or removing {Path.GetFileName(file)}. Close the game and every Nightwatch Co-op window, start the launcher again and update. " +
            $"If it happens again, an antivirus is most likely the cause: allow the Nightwatch Co-op folder in it and update again.");

    /// <summary>Unpacks the package, skipping optional files that cannot be written.</summary>
    private static void Extract(string zip, string to, List<string> skipped)
    {
        using var archive = ZipFile.OpenRead(zip);
        // The trailing separator stops a sibling folder whose name merely starts with the same
        // text from passing the prefix check.
        var root = Path.GetFullPath(to) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            // Refuse anything that would land outside the folder
            var target = Path.GetFullPath(Path.Combine(to, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;

            // Zip directory entries end in a slash and carry no data, so only the folder is
            // created.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try { Retry(() => entry.ExtractToFile(target, overwrite: true)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file outside the optional folders aborts the whole extraction with the
                // player-facing message.
                if (!IsOptional(entry.FullName)) throw Blocked(target, e);
                skipped.Add(entry.FullName.Replace('\\', '/'));
            }
        }
    }

    /// <summary>
    /// Copies a package into the port folder, with the running exe handled last.
    ///
    /// The manifest (package.json, which carries the engine id) goes after every other file, so a
    /// copy that fails part way never leaves a new manifest beside old files. On failure every
    /// replaced file is put back from its backup.
    /// </summary>
    private static void CopyPackage(string from, string to, string self, List<string> skipped)
    {
        var selfTarget = Path.GetFullPath(self);
        var manifest = Path.GetFullPath(Path.Combine(to, PackageFile));
        var backup = from + ".backup";

        var done = new List<(string Target, string? Original)>();
        var made = new List<string>();
        try
        {
            // Files are ordered so that the manifest goes second to last and the running exe goes
            // last. OrderBy keeps the archive's own order for everything else.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories).OrderBy(file =>
            {
                var target = Path.GetFullPath(Path.Combine(to, Path.GetRelativePath(from, file)));
                return string.Equals(target, selfTarget, StringComparison.OrdinalIgnoreCase) ? 2
                    : string.Equals(target, manifest, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }))
            {
                var relative = Path.GetRelativePath(from, file);
                // The player's own settings and data in the port folder are never replaced
                var top = relative.Split(Path.DirectorySeparatorChar)[0];
                if (Kept.Contains(top, StringComparer.OrdinalIgnoreCase)) continue;

                var target = Path.Combine(to, relative);
                var counted = false;
                try
                {
                    if (string.Equals(Path.GetFullPath(target), selfTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        // ReplaceSelf undoes its own rename when it fails, so the exe is never
                        // recorded for rollback.
                        ReplaceSelf(self, file);
                        continue;
                    }

                    // Every missing folder level is created, outermost first, and remembered so
                    // a rollback can remove it again
                    var missing = new Stack<string>();
                    // The loop climbs until it reaches an existing ancestor, and the stack then
                    // creates those folders outermost first.
                    for (var d = Path.GetDirectoryName(target)!; !Directory.Exists(d); d = Path.GetDirectoryName(d)!)
                        missing.Push(d);
                    while (missing.Count > 0)
                    {
                        var dir = missing.Pop();
                        Directory.CreateDirectory(dir);
                        made.Add(dir);
                    }
                    string? original = null;
                    if (File.Exists(target))
                    {
                        // Backups mirror the relative path under the unpacked package's ".backup"
                        // sibling in the temp work folder, not in the port. The sweep at the start
                        // of InstallAsync is keyed to that location.
                        original = Path.Combine(backup, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(original)!);
                        // The file is moved rather than copied, which frees the target for the new
                        // file and keeps the original intact for Restore.
                        Retry(() => File.Move(target, original));
                    }

                    // Counted before the copy, so a copy that fails is rolled back too
                    done.Add((target, original));
                    counted = true;
                    Retry(() => File.Copy(file, target, overwrite: true));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    if (!IsOptional(relative)) throw Blocked(file, e);
                    // When the failure came before the entry was counted, for example while moving
                    // to the backup, there is nothing of this file's to undo.
                    if (counted)
                    {
                        // The last entry is always this file's own, because it was added just
                        // before the copy that failed. Undoing it keeps the old file in place
                        // while the rest of the update goes on.
                        Restore(done[^1]);
                        done.RemoveAt(done.Count - 1);
                    }
                    skipped.Add(relative.Replace('\\', '/'));
                }
            }
        }
        catch (Exception failure)
        {
            // Backups roll back first and in reverse
            foreach (var set in done.AsEnumerable().Reverse())
            {
                try { Restore(set); }
                catch (Exception rollback) { failure.Data[set.Target] = rollback; }
            }
            // Directories this attempt created come off last, deepest first, and only if the
            // rollback left them empty
            foreach (var dir in made.AsEnumerable().Reverse())
            {
                // A non-recursive delete throws on a directory that still holds anything, so a
                // folder the rollback could not empty is left in place.
                try { Directory.Delete(dir); }
                catch (Exception rollback) { failure.Data[dir] = rollback; }
            }
            // A bare throw rethrows the original failure with its stack intact.
            throw;
        }

        // Only on success: the backups are what a rollback restores from
        try { if (Directory.Exists(backup)) Directory.Delete(backup, true); }
        catch { }
    }

    private static void ReplaceSelf(string self, string replacement)
    {
        // A previous update's leftover is removed first; if it is still locked its timestamped
        // name is tried instead, rather than failing the install over a leftover file
        var aside = self + ".old";
        // If the usual ".old" name is still held, a timestamped name is used instead. CleanUp's
        // "*.old" pattern matches both forms.
        if (File.Exists(aside) && !TryDelete(aside))
            aside = self + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".old";
        // A running exe can be renamed but not deleted, so the old file is moved aside before the
        // new one takes its name.
        File.Move(self, aside);
        try { File.Copy(replacement, self); }
        catch { Retry(() => File.Delete(self)); Retry(() => File.Move(aside, self)); throw; }
    }

    private static async Task DownloadAsync(string url, string path, long expected, IProgress<double>? progress)
    {
        using var http = Client(TimeSpan.FromMinutes(30));
        using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // The response's Content-Length takes precedence over the size GitHub listed. When both
        // are 0 or missing, no progress is reported.
        var total = resp.Content.Headers.ContentLength ?? expected;
        await using var input = await resp.Content.ReadAsStreamAsync();
        await using var output = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        for (int n; (n = await input.ReadAsync(buffer)) > 0;)
        {
            await output.WriteAsync(buffer.AsMemory(0, n));
            done += n;
            if (total > 0) progress?.Report((double)done / total);
        }
    }

    /// <summary>Removes the file a previous update renamed aside. Harmless if there is none.</summary>
    public static void CleanUp()
    {
        try
        {
            if (Environment.ProcessPath is not { } self) return;
            var dir = Path.GetDirectoryName(self)!;
            var name = Path.GetFileName(self);

            // This matches both "Nightwatch Co-op.exe.old" and the timestamped form ReplaceSelf
            // falls back to.
            foreach (var old in Directory.GetFiles(dir, name + ".*old"))
                TryDelete(old);
        }
        catch { }
    }

    /// <summary>
    /// Deletes unless something holds the file open. A read-only file is cleared first:
    /// File.Delete refuses one outright.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            if (attrs.HasFlag(FileAttributes.ReadOnly))
                File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    internal static HttpClient Client(TimeSpan timeout)
    {
        // GitHub rejects API calls without a user agent
        var http = new HttpClient { Timeout = timeout };
        // The user agent carries this build's version.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BloodborneLauncher/" + Current);
        http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        return http;
    }

    /// <summary>
    /// All static field initializers run before this body, so none of them may depend on Optional.
    /// </summary>
    static Updater()
    {
        Optional = ["bbbridge"];
    }

    /// <summary>
    /// Top-level entries of a port folder that hold the player's own settings and data, which
    /// a package copy leaves alone.
    /// </summary>
    private static readonly string[] Kept = ["bbport.ini", "mods.json", "patches.json", "user", "mods", "logs", "network", "engine-assets"];

    /// <summary>Puts a replaced file back from its backup, or removes a file that was new.</summary>
    internal static void Restore((string Target, string? Original) entry)
    {
        // A move with overwrite replaces whatever a partial copy left at the target.
        if (entry.Original != null)
            Retry(() => File.Move(entry.Original, entry.Target, overwrite: true));
        else
            Retry(() => File.Delete(entry.Target));
    }

    public sealed record Release(Version Version, int Beta, string Tag, string Name, string Notes, string Page,
        string? ExeUrl, string? ZipUrl, string? PackageUrl, long ExeSize, long ZipSize,
        DateTime Published = default)
    {
        /// <summary>Newer than this build: version first, and a stable release over a beta of it.</summary>
        public bool IsNewerThan(Version version, int beta) => Updater.Compare(Version, Beta, version, beta) > 0;

        public bool IsCurrent => Updater.Compare(Version, Beta, Current, CurrentBeta) == 0;

        /// <summary>
        /// Releases that predate the launcher shipped the game itself in the zip, which must never
        /// land on top of an existing install.
        /// </summary>
        public bool FreshDownload => ZipUrl != null && ExeUrl == null && PackageUrl == null;
    }

}
