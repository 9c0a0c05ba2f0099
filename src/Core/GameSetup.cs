using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Turns a chosen folder into something the player can read: is it the game,
/// which edition, is the update in place, are any files missing, does it lie
/// somewhere the engine cannot work.
/// </summary>
/// <remarks>
/// Everything here only reads, except <see cref="MergeUpdate"/>, which lays a
/// chosen update over the game folder.
/// </remarks>
public static class GameSetup
{
    /// The files Bloodborne cannot start without; they stand for the game
    /// being there at all.
    public static readonly string[] CoreFiles =
    [
        Path.Combine("dvdroot_ps4", "shader", "gxshader.shaderbnd.dcx"),
        Path.Combine("dvdroot_ps4", "other", "systex.tpf.dcx"),
    ];

    static readonly string[] FullEditions = ["CUSA03173", "CUSA00900"];

    /// <summary>Reads a game folder and says what is working, what is missing, and what to do.</summary>
    /// <param name="gameDir">Folder the player chose; may be empty or missing.</param>
    /// <param name="dlcChosen">The add-ons folder picked on that copy, possibly elsewhere.</param>
    /// <param name="dlcEnabled">Whether the Play page's add-on switch is on.</param>
    public static SetupReport Check(string gameDir, string dlcChosen, bool dlcEnabled)
    {
        // HasEboot is false for an empty, missing, eboot-less or update-only folder. The report
        // then holds only the folder item.
        var report = Inspect(gameDir);
        if (report.HasEboot)
        {
            CheckVersion(report);
            CheckFiles(report);
            CheckDlc(report, dlcChosen, dlcEnabled);
        }
        return report;
    }

    static SetupReport Inspect(string gameDir)
    {
        if (string.IsNullOrWhiteSpace(gameDir))
        {
            var none = new SetupReport();
            none.Items.Add(new SetupItem(SetupStep.Folder, Health.Bad, Localization.T("No game folder chosen yet.")));
            return none;
        }

        // Keeps GameDir without a trailing separator; a drive root such as "D:\" stays as it is.
        gameDir = Path.TrimEndingDirectorySeparator(gameDir);
        if (!Directory.Exists(gameDir))
        {
            var gone = new SetupReport { GameDir = gameDir };
            gone.Items.Add(new SetupItem(SetupStep.Folder, Health.Bad, Localization.T("This folder does not exist any more: it was moved or renamed, or its drive is not plugged in. Choose it again.")));
            return gone;
        }

        if (!File.Exists(Path.Combine(gameDir, "eboot.bin")))
        {
            var below = GameBelow(gameDir);
            var report = new SetupReport { GameDir = gameDir, GameBelow = below };
            // A game one level in is reported ahead of any .pkg files lying here.
            if (below is not null)
            {
                report.Items.Add(new SetupItem(SetupStep.Folder, Health.Bad, Localization.F(
                    $"The game is one level further in, in {Relative(gameDir, below)}. Press \"Use this folder\" to choose it.")));
            }
            else if (HasFiles(gameDir, "*.pkg"))
            {
                report.Items.Add(new SetupItem(SetupStep.Folder, Health.Bad, Localization.T(
                    "This folder holds .pkg files. The engine cannot read those: it needs the unpacked game, a folder with eboot.bin, sce_sys and dvdroot_ps4. Unpack the .pkg first (with the tool you dumped it with, or shadPS4's package install), then choose the folder that comes out.")));
            }
            else
            {
                report.Items.Add(new SetupItem(SetupStep.Folder, Health.Bad, Localization.T(
                    "There is no eboot.bin in this folder. Choose the folder that holds eboot.bin, sce_sys and dvdroot_ps4 (usually named CUSA03173).")));
            }
            return report;
        }

        var sfo = GameCheck.ReadSfo(Path.Combine(gameDir, "sce_sys", "param.sfo"));
        var gameUpdate = GameCheck.UpdateFolder(gameDir);
        // An update-only folder has eboot.bin too, but HasEboot stays false for it, so Check skips
        // the later steps. The name test needs a separator first: "CUSA03173-patch" counts,
        // "CUSA03173patch" does not.
        var updateOnly = UpdateOnly(gameDir, sfo);
        var result = new SetupReport
        {
            GameDir = gameDir,
            HasEboot = !updateOnly,
            Title = sfo.GetValueOrDefault("TITLE_ID", "?"),
            Version = sfo.GetValueOrDefault("APP_VER", "?"),
            UpdateDir = gameUpdate,
            UpdateVersion = gameUpdate is null ? "?" : GameCheck.ReadSfo(Path.Combine(gameUpdate, "sce_sys", "param.sfo")).GetValueOrDefault("APP_VER", "?"),
        };
        if (updateOnly)
        {
            result.Items.Add(new SetupItem(SetupStep.Folder, Health.Bad, Localization.T(
                "This is the update on its own, not the whole game (its sce_sys says it is a patch). Choose the base game folder; this update can then be copied into it in the next step.")));
        }
        else
        {
            result.Items.Add(new SetupItem(SetupStep.Folder, Health.Good, Localization.T(
                "eboot.bin found: this is a game folder.")));
        }
        return result;
    }

    /// <summary>
    /// A folder whose sfo says it is a patch counts as the update on its own
    /// when its name says so (update, patch) or when the game's core files
    /// are not in it.
    /// </summary>
    static bool UpdateOnly(string dir, IReadOnlyDictionary<string, string> sfo)
        => sfo.GetValueOrDefault("CATEGORY", "") == "gp"
        && (Regex.IsMatch(Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)), @"[-_ ](update|patch)", RegexOptions.IgnoreCase)
            || !CoreFiles.All(f => File.Exists(Path.Combine(dir, f))));

    /// The best game one or two levels below <paramref name="dir"/>. Only a
    /// limited number of folders is looked at, so it stays quick; searching
    /// whole drives is Search's job.
    public static string? GameBelow(string dir)
    {
        var games = new List<string>();
        // At most 300 children and 50 grandchildren under each, so no more than 15,300 folders are
        // checked. A child that is a game is not looked inside.
        foreach (var child in Children(dir).Take(300))
        {
            if (IsGame(child)) games.Add(child);
            else foreach (var grandchild in Children(child).Take(50))
                if (IsGame(grandchild)) games.Add(grandchild);
        }
        // Null when nothing was found. Among equal scores the first found wins, since the ordering
        // is stable.
        return Best(games);
    }

    // --- the game's own files --------------------------------------------

    static void CheckVersion(SetupReport r)
    {
        void Add(Health health, string text) => r.Items.Add(new SetupItem(SetupStep.Version, health, text));

        // "?" is the fallback Inspect stores when the sfo or its TITLE_ID cannot be read.
        if (r.Title == "?")
            Add(Health.Bad, Localization.T("sce_sys\\param.sfo is missing or unreadable, so the edition and version cannot be read. Copy the sce_sys folder again from your dump."));
        else if (!GameCheck.SupportedTitles.Contains(r.Title))
            Add(Health.Bad, Localization.F($"This is not Bloodborne ({r.Title}). Choose your Bloodborne folder."));
        else if (FullEditions.Contains(r.Title))
            Add(Health.Good, Localization.F($"Edition {r.Title}: every feature works with it."));
        else
            Add(Health.Warning, Localization.F(
                $"Edition {r.Title}: it starts, but the frame rate, resolution and engine patches are made for CUSA03173, so this edition plays at 30 FPS with the game's own settings. CUSA03173 is the recommended dump."));

        // Also skips the patched-eboot check.
        if (r.Title == "?")
            return; // the sfo is gone: the version and patch sections would only repeat that
        // Order decides here. A 1.09 update beside the game wins first, and a game folder already
        // at 1.09 passes even when the update beside it is another version. Versions compare as
        // exact strings, so "1.09" would not match "01.09".
        if (r.UpdateDir is not null && r.UpdateVersion == GameCheck.SupportedVersion)
            Add(Health.Good, Localization.F(
                $"Version 1.09, from the update beside the game ({Path.GetFileName(r.UpdateDir)}). The engine lays it over the game at every start, so it can stay as it is."));
        else if (r.Version == GameCheck.SupportedVersion)
            Add(Health.Good, Localization.T("Version 1.09: the update is already in the game folder."));
        else if (r.UpdateDir is not null)
            Add(Health.Bad, Localization.F(
                $"The update beside the game ({Path.GetFileName(r.UpdateDir)}) is version {r.UpdateVersion}, not 1.09. Dump the 1.09 update and use that one instead."));
        else
            Add(Health.Bad, Localization.F(
                $"Version {Shown(r.Version)}: the 1.09 update is missing. The engine and its patches are made for 1.09, so it will not start without it. Dump the update from your PS4 as well, then press \"Choose update folder\"."));

        if (GameCheck.PatchedEboot(r.GameDir))
            Add(Health.Warning, GameCheck.PatchedEbootText);
    }

    /// Null when the folder holds an update the game folder can take: the
    /// same edition and the 1.09 version, and not the same folder chosen twice.
    public static string? CheckUpdate(string update, string gameDir, string title)
    {
        // Full paths are compared without case or a trailing backslash, so "D:\Games\X\" and
        // "d:\games\x" are the same folder.
        if (string.Equals(Path.GetFullPath(update).TrimEnd('\\'), Path.GetFullPath(gameDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return Localization.T("That is the game folder itself. Choose the folder of the dumped update (often named CUSA03173-patch or CUSA03173-UPDATE).");
        if (!File.Exists(Path.Combine(update, "eboot.bin")))
            return Localization.T("There is no eboot.bin in that folder. The update folder has its own eboot.bin and sce_sys, like the game.");
        var sfo = GameCheck.ReadSfo(Path.Combine(update, "sce_sys", "param.sfo"));
        var updateTitle = sfo.GetValueOrDefault("TITLE_ID", "?");
        var updateVersion = sfo.GetValueOrDefault("APP_VER", "?");
        // A title mismatch only rejects when both titles are known. An update whose sfo is
        // unreadable still fails below, since its version "?" is not "01.09".
        if (updateTitle != "?" && title != "?" && updateTitle != title)
            return Localization.F($"That update is for {updateTitle}, but the game is {title}. An update only fits the edition it was made for.");
        if (updateVersion != GameCheck.SupportedVersion)
            return Localization.F($"That folder is version {Shown(updateVersion)}, not 1.09.");
        return null;
    }

    /// Copies <paramref name="update"/> over <paramref name="gameDir"/>, file by
    /// file via a .part name and a move, so a stopped copy never leaves a
    /// half-written file behind with the right name. Files only overwrite;
    /// nothing of the game is deleted.
    public static void MergeUpdate(string update, string gameDir, IProgress<double> progress, CancellationToken cancel)
    {
        var files = Directory.GetFiles(update, "*", SearchOption.AllDirectories);
        // Progress is by bytes over all files. Math.Max keeps an update of only empty files from
        // dividing by zero. For example, 2 GB copied of 8 GB reports 0.25.
        var total = Math.Max(1, files.Sum(f => new FileInfo(f).Length));
        var done = 0L;
        // One 4 MiB buffer serves every file.
        var buffer = new byte[4 * 1024 * 1024];
        foreach (var file in files)
        {
            // Cancellation is checked before each file and after each chunk.
            cancel.ThrowIfCancellationRequested();
            var target = Path.Combine(gameDir, Path.GetRelativePath(update, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The staging file sits beside the target, so the move stays on one volume. A cancel
            // mid-file throws before the move, leaving the .lantern-part file while the target
            // keeps its old content.
            var staging = target + ".lantern-part";
            using (var from = File.OpenRead(file))
            using (var to = File.Create(staging))
            {
                int read;
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    to.Write(buffer, 0, read);
                    done += read;
                    progress.Report(done / (double)total);
                }
            }
            // Replaces an existing game file of the same name.
            File.Move(staging, target, overwrite: true);
        }
    }

    // --- the files, rather than what the folder claims to be -------------

    static void CheckFiles(SetupReport r)
    {
        void Add(Health health, string text) => r.Items.Add(new SetupItem(SetupStep.Files, health, text));
        var game = r.GameDir;

        // The update (when laid over this folder) wins: it is what is checked.
        var ebootDir = r.UpdateDir is not null && File.Exists(Path.Combine(r.UpdateDir, "eboot.bin")) ? r.UpdateDir! : game;
        var eboot = new FileInfo(Path.Combine(ebootDir, "eboot.bin"));
        // Stays false after any warning or error, so the all-good line below is withheld.
        var executable = false;
        try
        {
            // A missing eboot.bin throws FileNotFoundException here, which is an IOException, so
            // the catch below reports it with its message.
            if (eboot.Length == 0)
                Add(Health.Bad, Localization.T("eboot.bin is empty (0 bytes). A copy stopped half way, or an antivirus emptied it. Copy it again from your dump, and if it happens again, add the game folder to your antivirus' exclusions."));
            else if (eboot.Length < 1_048_576)
                Add(Health.Bad, Localization.F($"eboot.bin is far too small ({eboot.Length / 1024} KB). Copy it again from your dump."));
            else if (OnlineOnly(eboot.FullName))
                Add(Health.Warning, Localization.T("The game files are kept online only (OneDrive). The game reads them all the time, so they must be on this PC: right-click the game folder › Always keep on this device, or move the game out of OneDrive."));
            else if (!LooksExecutable(eboot.FullName))
                Add(Health.Bad, Localization.T("eboot.bin is not a PS4 game executable the engine can read (damaged, or not from a dump). Copy it again from your dump or the dumped 1.09 update."));
            else
                executable = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Add(Health.Bad, Localization.T("eboot.bin cannot be read: ") + e.Message);
        }

        // The update folder is tried first, then the game; a file in either counts as present.
        string? Resolve(string relative) =>
            new[] { r.UpdateDir, game }.Where(d => d is not null)
                .Select(d => Path.Combine(d!, relative)).FirstOrDefault(File.Exists);

        var missing = CoreFiles.Append(Path.Combine("sce_module", "libc.prx")).Append(Path.Combine("sce_sys", "param.sfo"))
            .Where(f => Resolve(f) is null).ToList();
        if (missing.Count > 0)
            Add(Health.Bad, Localization.F($"The game folder is incomplete: {string.Join(", ", missing)} missing. Copy the game again from your dump, base game and update."));

        // Only the game's own dvdroot_ps4 is measured, not the update's.
        var (files, bytes) = Size(Path.Combine(game, "dvdroot_ps4"));
        if (files == 0)
            Add(Health.Bad, Localization.T("dvdroot_ps4 is missing or empty: it holds the whole game world. Copy the game again from your dump."));
        else if (bytes < 10L * 1024 * 1024 * 1024)
            Add(Health.Warning, Localization.F(
                $"dvdroot_ps4 holds only {bytes / 1073741824.0:0.0} GB in {files:N0} files: a full Bloodborne is much larger. The copy may have stopped early; copy it again if the game fails to load."));
        else if (missing.Count == 0 && executable)
            Add(Health.Good, Localization.F($"All the files the engine needs are here (dvdroot_ps4: {files:N0} files, {bytes / 1073741824.0:0.0} GB)."));

        var place = Place(game);
        if (place is not null)
            Add(Health.Warning, place);
    }

    /// None when the game lies somewhere the engine and its mods can work.
    static string? Place(string game)
    {
        var full = Path.GetFullPath(game);
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)];
        foreach (var root in roots)
            if (!string.IsNullOrEmpty(root) && full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return Localization.T("The game is inside Program Files, which Windows protects: mods and the update copy can fail there. A folder such as D:\\Games\\CUSA03173 is better.");
        foreach (var variable in new[] { "OneDrive", "OneDriveConsumer" })
        {
            var od = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(od) && full.StartsWith(Path.TrimEndingDirectorySeparator(od) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return Localization.T("The game is inside OneDrive: it uploads the whole game and may keep files online only. A folder outside OneDrive is better.");
        }
        // UNC paths are caught here because DriveInfo does not take them, and a mapped drive
        // letter is caught below. Any error there gives no warning.
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return Localization.T("The game is on a network folder: loading will be slow and may stutter. Copy it to a drive in this PC, an SSD if you can.");
        try
        {
            if (new DriveInfo(Path.GetPathRoot(full)!).DriveType == DriveType.Network)
                return Localization.T("The game is on a network folder: loading will be slow and may stutter. Copy it to a drive in this PC, an SSD if you can.");
        }
        catch (Exception) { }
        return null;
    }

    /// A file OneDrive keeps in the cloud only (cloud, offline and recall bits).
    static bool OnlineOnly(string path)
        => (File.GetAttributes(path) & (FileAttributes)(0x00400000 | 0x00001000 | 0x00040000)) != 0;

    /// The first four bytes say what the file is: PS4 signed (1D3D154F, stored
    /// little endian) or plain ELF (7F454C46).
    static bool LooksExecutable(string path)
    {
        Span<byte> head = stackalloc byte[4];
        using var stream = File.OpenRead(path);
        // A file under four bytes is not executable.
        if (stream.Read(head) != 4)
            return false;
        return head[0] == 0x4F && head[1] == 0x15 && head[2] == 0x3D && head[3] == 0x1D
            || head[0] == 0x7F && head[1] == 0x45 && head[2] == 0x4C && head[3] == 0x46;
    }

    static (int files, long bytes) Size(string dir)
    {
        if (!Directory.Exists(dir))
            return (0, 0);
        int count = 0;
        long size = 0;
        try
        {
            // Unreadable folders are skipped; any other error keeps the count reached so far.
            foreach (var file in new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                count++;
                size += file.Length;
            }
        }
        catch (Exception) { }
        return (count, size);
    }

    // --- The Old Hunters ---------------------------------------------------

    static void CheckDlc(SetupReport r, string dlcChosen, bool dlcEnabled)
    {
        void Add(Health health, string text, bool optional = false) => r.Items.Add(new SetupItem(SetupStep.Dlc, health, text, optional));

        if (r.Title == "CUSA03173")
            Add(Health.Good, Localization.T("The Old Hunters is part of this edition (Game of the Year): nothing to add."), optional: true);
        else if (dlcChosen.Length > 0 && Directory.Exists(dlcChosen))
            Add(Health.Good, Localization.F($"Add-ons folder: {dlcChosen}"), optional: true);
        else if (dlcChosen.Length > 0)
            Add(Health.Warning, Localization.F($"The add-ons folder chosen before is gone: {dlcChosen}. Choose it again, or clear it."));
        else if (GameEnvironment.FoundDlc(r.GameDir) is { } found)
            Add(Health.Good, Localization.F($"Add-ons found next to the game: {found}"), optional: true);
        else
            Add(Health.Good, Localization.T("No add-ons found. Only needed to play The Old Hunters with this edition: dump the add-on from your PS4 too, then choose its folder here. You can skip this."), optional: true);

        // Added on top of the status above, not instead of it.
        if (!dlcEnabled)
            Add(Health.Good, Localization.T("The Old Hunters switch on the Play page is off: the game starts without it."), optional: true);
    }

    // --- searching for games already on the PC ----------------------------

    /// Every folder under the likely places for games, down to each place's
    /// depth, until <paramref name="limit"/> runs out or the search is
    /// cancelled; each game is reported as it is found. A seen-set keeps a
    /// looping junction from walking the same folders again.
    public static List<string> Search(TimeSpan limit, Action<string>? found, CancellationToken cancel)
    {
        // The deadline is only tested between folders, so one slow listing can run past it.
        var until = DateTime.UtcNow + limit;
        var games = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        bool Stop() => cancel.IsCancellationRequested || DateTime.UtcNow > until;

        void Walk(string dir, int depth)
        {
            // Places overlap (the desktop lies under the profile, the profile under its drive), so
            // a folder is walked only from the first place that reaches it. That is why user
            // folders come before drive roots, which would reach them with less depth left.
            if (Stop() || !seen.Add(Path.TrimEndingDirectorySeparator(dir)))
                return;
            // A game folder is not searched further.
            if (IsGame(dir))
            {
                games.Add(dir);
                found?.Invoke(dir); // a found game is offered right away, not after the whole sweep
                return;
            }
            // Depth counts levels below the place: 2 looks at the place, its children and its
            // grandchildren.
            if (depth == 0)
                return;
            foreach (var child in Children(dir))
                if (!Skipped(Path.GetFileName(child)))
                {
                    Walk(child, depth - 1);
                    if (Stop())
                        return;
                }
        }

        foreach (var (root, depth) in Places())
        {
            if (Stop())
                break;
            if (Directory.Exists(root))
                Walk(root, depth);
        }

        var best = Best(games);
        if (best is null)
            return games;
        // the best game first, the rest by path
        return games.OrderByDescending(g => g == best).ThenBy(g => g).ToList();
    }

    /// Where a dumped game tends to live: the folder above this launcher's
    /// own, then the folders named in shadPS4's settings, then user folders
    /// and every fixed or removable drive.
    static IEnumerable<(string root, int depth)> Places()
    {
        // An empty PortDir yields no folder above it.
        if (Paths.PortDir.Length > 0)
        {
            var beside = Directory.GetParent(Paths.PortDir);
            if (beside is not null)
                yield return (beside.FullName, 2);
        }
        foreach (var folder in ShadPs4Folders())
            yield return (folder, 2);

        // Users keep dumps in their own folders.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var place in new[]
        {
            Path.Combine(home, "Games"),
            Path.Combine(home, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        })
            yield return (place, 3);

        foreach (var drive in DriveInfo.GetDrives())
        {
            bool ok;
            // IsReady and DriveType can throw for a drive going away, and such a drive is skipped.
            // Network and optical drives are never walked.
            try { ok = drive.IsReady && (drive.DriveType is DriveType.Fixed or DriveType.Removable); }
            catch (Exception) { ok = false; }
            if (ok)
                yield return (drive.RootDirectory.FullName, 3);
        }
    }

    /// Install folders named inside shadPS4's own settings files; they are the
    /// player's chosen place, searched before the general places.
    static IEnumerable<string> ShadPs4Folders()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var configs = new List<string>();
        foreach (var dir in new[] { Path.Combine(appData, "shadPS4"), Path.Combine(appData, "shadPS4QtLauncher") })
        {
            if (Directory.Exists(dir))
                configs.AddRange(Directory.EnumerateFiles(dir, "*.*", SearchOption.TopDirectoryOnly)
                    .Where(f => f.EndsWith(".toml", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)));
        }

        var folders = new List<string>();
        foreach (var config in configs)
        {
            try
            {
                // Settings files are small: anything over a megabyte is skipped.
                if (new FileInfo(config).Length > 1_048_576)
                    continue;

                // Quoted drive paths only.
                foreach (Match m in Regex.Matches(File.ReadAllText(config), "[\"']([A-Za-z]:[\\\\/][^\"'\\r\\n]*)[\"']"))
                {
                    // JSON doubles backslashes, and some files use forward slashes, so
                    // "D:\\Games/CUSA03173" becomes "D:\Games\CUSA03173". Paths that are not
                    // existing folders are dropped.
                    var path = m.Groups[1].Value.Replace(@"\\", @"\").Replace('/', '\\');
                    if (Directory.Exists(path))
                        folders.Add(path);
                }
            }
            catch (Exception) { }
        }
        // A folder named in two settings files is yielded once.
        return folders.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Names match exactly, case included. The prefixes drop folders such as "$Recycle.Bin" and
    /// ".git".
    /// </summary>
    static bool Skipped(string name)
        => name.StartsWith('$') || name.StartsWith('.') || name
            is "Windows" or "AppData" or "Program Files" or "Program Files (x86)" or "ProgramData"
            or "WindowsApps" or "System Volume Information" or "node_modules" or "Recovery" or "PerfLogs" or "steamapps";

    /// <summary>
    /// Any error while reading counts as not a game, and update-only folders are not games either.
    /// </summary>
    static bool IsGame(string dir)
    {
        try
        {
            if (!File.Exists(Path.Combine(dir, "eboot.bin")))
                return false;
            var sfo = GameCheck.ReadSfo(Path.Combine(dir, "sce_sys", "param.sfo"));
            return GameCheck.SupportedTitles.Contains(sfo.GetValueOrDefault("TITLE_ID", "")) && !UpdateOnly(dir, sfo);
        }
        catch (Exception) { return false; }
    }

    /// CUSA03173 first, then 1.09 or an update beside it; falls back to any game.
    static string? Best(List<string> games)
        => games.OrderByDescending(Score).FirstOrDefault();

    /// <summary>
    /// CUSA03173 weighs 2, and version 1.09 or an update beside it weighs 1. So CUSA03173 without
    /// the update (2) still beats another edition at 1.09 (1). The top score is 3.
    /// </summary>
    static int Score(string game)
    {
        var sfo = GameCheck.ReadSfo(Path.Combine(game, "sce_sys", "param.sfo"));
        var score = sfo.GetValueOrDefault("TITLE_ID", "") == "CUSA03173" ? 2 : 0;
        if (sfo.GetValueOrDefault("APP_VER", "") == GameCheck.SupportedVersion || GameCheck.UpdateFolder(game) is not null)
            score++;
        return score;
    }

    // --- small helpers -----------------------------------------------------

    static IEnumerable<string> Children(string dir)
    {
        // ToList runs the enumeration inside the try. A lazy sequence would throw later, in the
        // caller's loop.
        try { return Directory.EnumerateDirectories(dir).ToList(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    static bool HasFiles(string dir, string pattern)
    {
        try { return Directory.EnumerateFiles(dir, pattern).Any(); }
        catch (Exception) { return false; }
    }

    static string Relative(string from, string to) => Path.GetRelativePath(from, to);
    static string Shown(string version) => version == "?" ? Localization.T("unknown") : version;
}
