/*
 * Keeps the set of unlocked trophies in Unlocked (id to Unix seconds) and persists it as "id
 * seconds" lines appended to trophies.log in the user directory. It gets unlocks from three
 * places: trophies.log, reread whenever its size or write time changes; last_run.log, read from a
 * saved byte offset; and single runtime output lines passed to Observe or ObserveSave. Every
 * public entry point returns the ids it newly added. The platinum is granted on its own once every
 * non-DLC trophy is held. SetUserDir must run first, because all paths are built from that
 * directory.
 */
using System.Text.RegularExpressions;
using static BloodborneLauncher.Core.Localization;

namespace BloodborneLauncher.Core;

public sealed class TrophyTracker
{
    public const string LogName = "trophies.log";
    public const int PlatinumId = 0;

    /// <summary>
    /// Ids run from 0 to 39; the last argument marks DLC trophies, which are ids 34 to 39.
    /// </summary>
    public static readonly Trophy[] All =
    {
        new(0, "Bloodborne", T("All trophies acquired. Hats off!"), Grade.Platinum, false),
        new(1, T("Yharnam Sunrise"), T("You lived through the hunt, and saw another day."), Grade.Gold, false),
        new(2, T("Honoring Wishes"), T("Captivated by the moon presence, you pledge to watch over the hunter's dream."), Grade.Gold, false),
        new(3, T("Childhood's Beginning"), T("You became an infant Great One, lifting humanity into its next childhood."), Grade.Gold, false),
        new(4, T("Yharnam, Pthumerian Queen"), T("Defeat Yharnam, Blood Queen of the Old Labyrinth."), Grade.Gold, false),
        new(5, T("Hunter's Essence"), T("Acquire all hunter weapons."), Grade.Gold, false),
        new(6, T("Hunter's Craft"), T("Acquire all special hunter tools."), Grade.Gold, false),
        new(7, T("Weapon Master"), T("Acquire a weapon of the highest level."), Grade.Silver, false),
        new(8, T("Blood Gem Master"), T("Acquire an extremely precious blood gem."), Grade.Silver, false),
        new(9, T("Rune Master"), T("Acquire an extremely precious Caryll Rune."), Grade.Silver, false),
        new(10, T("Cainhurst"), T("Gain entry to Cainhurst, the lost and ruined castle."), Grade.Silver, false),
        new(11, T("The Choir"), T("Gain entry to the realm of the Choir, the high stratum of the Healing Church."), Grade.Silver, false),
        new(12, T("The Source of the Dream"), T("Discover the abandoned old workshop, the source of the hunter's dream."), Grade.Silver, false),
        new(13, T("Nightmare Lecture Building"), T("Gain entry into the Byrgenwerth lecture building, that drifts within the realm of nightmare."), Grade.Silver, false),
        new(14, T("Father Gascoigne"), T("Defeat the beast that once was Father Gascoigne."), Grade.Bronze, false),
        new(15, T("Vicar Amelia"), T("Defeat the beast that once was Vicar Amelia."), Grade.Bronze, false),
        new(16, T("Shadow of Yharnam"), T("Defeat the Shadow of Yharnam."), Grade.Bronze, false),
        new(17, T("Rom, the Vacuous Spider"), T("Defeat Great One: Rom, the Vacuous Spider."), Grade.Bronze, false),
        new(18, T("The One Reborn"), T("Defeat the One Reborn."), Grade.Bronze, false),
        new(19, T("Micolash, Host of the Nightmare"), T("Defeat Micolash, Host of the Nightmare."), Grade.Bronze, false),
        new(20, T("Mergo's Wet Nurse"), T("Defeat Great One: Mergo's Wet Nurse."), Grade.Bronze, false),
        new(21, T("Cleric Beast"), T("Defeat Cleric Beast."), Grade.Bronze, false),
        new(22, T("Blood-starved Beast"), T("Defeat Blood-starved Beast."), Grade.Bronze, false),
        new(23, T("The Witch of Hemwick"), T("Defeat the Witch of Hemwick."), Grade.Bronze, false),
        new(24, T("Darkbeast Paarl"), T("Defeat Darkbeast Paarl."), Grade.Bronze, false),
        new(25, T("Amygdala"), T("Defeat Great One: Amygdala."), Grade.Bronze, false),
        new(26, T("Martyr Logarius"), T("Defeat Martyr Logarius."), Grade.Bronze, false),
        new(27, T("Celestial Emissary"), T("Defeat Great One: Celestial Emissary."), Grade.Bronze, false),
        new(28, T("Ebrietas, Daughter of the Cosmos"), T("Defeat Great One: Ebrietas, Daughter of the Cosmos."), Grade.Bronze, false),
        new(29, T("Blood Gem Contact"), T("Acquire a blood gem that imbues hunter weapons with special strength."), Grade.Bronze, false),
        new(30, T("Rune Contact"), T("Acquire a Caryll Rune that endows hunters with special strength."), Grade.Bronze, false),
        new(31, T("Chalice of Pthumeru"), T("Acquire the Chalice of Pthumeru that seals the catacombs that form a web deep below Yharnam."), Grade.Bronze, false),
        new(32, T("Chalice of Ailing Loran"), T("Acquire the Chalice of Ailing Loran that seals the tragic land lost to the sands."), Grade.Bronze, false),
        new(33, T("Chalice of Isz"), T("Acquire the Great Chalice of Isz that seals the home of the cosmic kin."), Grade.Bronze, false),
        new(34, T("Old Hunter's Essence"), T("Acquire all old hunter weapons."), Grade.Gold, true),
        new(35, T("Orphan of Kos"), T("Defeat Great One: Orphan of Kos."), Grade.Silver, true),
        new(36, T("Ludwig, the Holy Blade"), T("Defeat the beast that was once Ludwig, the Holy Blade."), Grade.Bronze, true),
        new(37, T("Lady Maria of the Astral Clocktower"), T("Defeat Lady Maria of the Astral Clocktower."), Grade.Bronze, true),
        new(38, T("Living Failures"), T("Defeat the failed attempts to become Great Ones."), Grade.Bronze, true),
        new(39, T("Laurence, the First Vicar"), T("Defeat the beast that was once Laurence, the First Vicar."), Grade.Bronze, true),
    };

    public static readonly Dictionary<int, Trophy> ById = All.ToDictionary(t => t.Id);

    /// <summary>
    /// Ids 1 to 33: the base-game trophies the platinum needs.
    /// </summary>
    static readonly int[] PlatinumNeeds = All.Where(t => !t.Dlc && t.Id != PlatinumId).Select(t => t.Id).ToArray();

    static readonly Regex UnlockLine = new(@"Runtime: trophy (\d+) unlocked", RegexOptions.Compiled);
    static readonly Regex SaveLine = new(@"Runtime: trophy (\d+) earned in this save", RegexOptions.Compiled);

    /// <summary>
    /// While empty, Path.Combine yields bare file names, so the logs resolve against the current
    /// directory.
    /// </summary>
    string _userDir = "";

    public string LogPath => Path.Combine(_userDir, LogName);
    string RunLogPath => Path.Combine(_userDir, "last_run.log");

    public Dictionary<int, long> Unlocked { get; } = new();

    public void SetUserDir(string userDir)
    {
        // Comparison ignores case; naming the same directory again does nothing and skips the
        // poll.
        if (string.Equals(_userDir, userDir, StringComparison.OrdinalIgnoreCase)) return;

        _userDir = userDir;
        Unlocked.Clear();
        // Clearing the stamps and offset forces a full reread of both logs for the new directory.
        _logStamp = _runStamp = null;
        _runOffset = 0;
        _runTail = Array.Empty<byte>();
        Poll(readRunLog: true);
    }

    /// <summary>
    /// Moves trophies.log to a timestamped backup and clears the in-memory set. The run log's
    /// current contents are marked as already read, so old unlock lines are not recorded again.
    /// Returns the backup path, or null when there was no log.
    /// </summary>
    public string? Reset()
    {
        string? backup = null;
        if (File.Exists(LogPath))
        {
            backup = Path.Combine(_userDir, $"trophies.{DateTime.Now:yyyyMMdd-HHmmss}.log.bak");
            File.Move(LogPath, backup);
        }

        Unlocked.Clear();
        // The log was just moved away, so this is usually null. That matches what RefreshLog will
        // see, so it does not reread.
        _logStamp = Stamp(LogPath);

        try
        {
            var bytes = File.Exists(RunLogPath) ? File.ReadAllBytes(RunLogPath) : Array.Empty<byte>();
            _runOffset = bytes.Length;
            // Up to the last 64 bytes are kept so ReadRunLog can tell whether the file was later
            // replaced.
            _runTail = bytes[Math.Max(0, bytes.Length - 64)..];
            _runStamp = Stamp(RunLogPath);
        }
        catch { }

        return backup;
    }

    /// <summary>
    /// Only ids in the table are counted; trophies.log may hold any integer id.
    /// </summary>
    public int Count => Unlocked.Keys.Count(ById.ContainsKey);
    public int TotalPoints => All.Sum(t => t.Points);
    public int EarnedPoints => All.Where(t => Unlocked.ContainsKey(t.Id)).Sum(t => t.Points);
    public double Completion => (double)EarnedPoints / TotalPoints;

    /// <summary>
    /// For example, dlc true gives a total of 6 (ids 34 to 39), and false gives 34, which includes
    /// the platinum.
    /// </summary>
    public (int Earned, int Total) Progress(bool dlc)
    {
        int total = All.Count(t => t.Dlc == dlc);
        int earned = All.Count(t => t.Dlc == dlc && Unlocked.ContainsKey(t.Id));
        return (earned, total);
    }

    /// <summary>
    /// The log is read first, so unlocks written elsewhere are known before new lines are recorded.
    /// The platinum check comes last.
    /// </summary>
    public List<int> Poll(bool readRunLog)
    {
        var fresh = RefreshLog();
        if (readRunLog) fresh.AddRange(ReadRunLog());
        fresh.AddRange(AwardPlatinum());
        return fresh;
    }

    public List<int> Observe(string line)
    {
        var ids = UnlockLine.Matches(line).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        // Every match in the line is recorded with the current time.
        return ids.Count > 0 ? Record(ids, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) : new();
    }

    public List<int> ObserveSave(string line)
    {
        var ids = SaveLine.Matches(line).Select(m => int.Parse(m.Groups[1].Value)).ToList();
        return ids.Count > 0 ? Record(ids, DateTimeOffset.UtcNow.ToUnixTimeSeconds()) : new();
    }

    /// <summary>
    /// Null means the file is missing or could not be inspected; both logs use this as a cheap
    /// change check.
    /// </summary>
    static (long Size, DateTime Modified)? Stamp(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            return fi.Exists ? (fi.Length, fi.LastWriteTimeUtc) : null;
        }
        catch { return null; }
    }

    (long, DateTime)? _logStamp;
    (long, DateTime)? _runStamp;
    /// <summary>
    /// Count of run-log bytes already consumed; _runTail holds up to 64 bytes just before that
    /// point.
    /// </summary>
    long _runOffset;
    byte[] _runTail = Array.Empty<byte>();

    List<int> RefreshLog()
    {
        var fresh = new List<int>();
        var stamp = Stamp(LogPath);
        // Nullable tuples compare by value: the same size and write time, or a file that is still
        // missing, means nothing to reread.
        if (stamp == _logStamp) return fresh;
        // Stored before reading, so a failed read is not retried until the stamp changes again.
        _logStamp = stamp;

        var earliest = new Dictionary<int, long>();
        try
        {
            using var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var sr = new StreamReader(fs);
            while (sr.ReadLine() is { } line)
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || !int.TryParse(parts[0], out int id) || !long.TryParse(parts[1], out long when)) continue;
                // Duplicates keep the earliest time; for example, "5 200" followed by "5 100"
                // keeps 100.
                if (earliest.TryGetValue(id, out long seen) && when >= seen) continue;
                earliest[id] = when;
            }
        }
        catch { return fresh; }

        // Walked in time order so the returned ids are chronological. Merging only adds entries or
        // moves times earlier, and never removes ids missing from the file.
        foreach (var (id, when) in earliest.OrderBy(p => p.Value))
        {
            if (!Unlocked.ContainsKey(id)) fresh.Add(id);
            if (!Unlocked.TryGetValue(id, out long earlier) || when < earlier) Unlocked[id] = when;
        }
        return fresh;
    }

    List<int> ReadRunLog()
    {
        var stamp = Stamp(RunLogPath);
        // A missing run log leaves _runStamp unchanged.
        if (stamp is null || stamp == _runStamp) return new();
        _runStamp = stamp;

        try
        {
            using var fs = new FileStream(RunLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // If the bytes before the saved offset no longer match the kept tail, the file was
            // rewritten, so reading restarts from 0. A file shorter than the offset restarts the
            // same way.
            if (_runOffset > 0 && _runOffset <= fs.Length)
            {
                fs.Seek(_runOffset - _runTail.Length, SeekOrigin.Begin);
                var check = new byte[_runTail.Length];
                fs.ReadExactly(check);
                if (!check.AsSpan().SequenceEqual(_runTail)) _runOffset = 0;
            }
            else if (_runOffset > fs.Length)
            {
                _runOffset = 0;
            }

            fs.Seek(_runOffset, SeekOrigin.Begin);
            using var ms = new MemoryStream();
            fs.CopyTo(ms);
            var raw = ms.ToArray();
            // Only text up to the last newline is consumed; for raw "a\nb", complete is 2 and "b"
            // waits for a later poll.
            int complete = Array.LastIndexOf(raw, (byte)'\n') + 1;
            if (complete == 0) return new();

            _runOffset += complete;
            _runTail = raw[Math.Max(0, complete - 64)..complete];
            var text = System.Text.Encoding.UTF8.GetString(raw, 0, complete);

            // Every line in this chunk gets the log's write time, not the time it was printed.
            long when = new DateTimeOffset(stamp.Value.Modified).ToUnixTimeSeconds();
            var fresh = new List<int>();
            var saves = SaveLine.Matches(text).Select(m => int.Parse(m.Groups[1].Value)).ToList();
            // Save lines are stored and appended to trophies.log, but only a platinum they trigger
            // is reported as new.
            if (saves.Count > 0) fresh.AddRange(Record(saves, when).Where(id => id == PlatinumId));

            var unlocks = UnlockLine.Matches(text).Select(m => int.Parse(m.Groups[1].Value)).ToList();
            if (unlocks.Count > 0) fresh.AddRange(Record(unlocks, when));

            return fresh;
        }
        catch { return new(); }
    }

    /// <summary>
    /// The log is refreshed first so entries written by another process are not appended twice. The
    /// returned list also includes ids first seen in the log and any platinum granted.
    /// </summary>
    List<int> Record(IEnumerable<int> ids, long when)
    {
        var fresh = RefreshLog();
        foreach (var id in ids)
        {
            if (Unlocked.ContainsKey(id)) continue;
            Unlocked[id] = when;
            Append(id, when);
            fresh.Add(id);
        }
        fresh.AddRange(AwardPlatinum());
        return fresh;
    }

    List<int> AwardPlatinum()
    {
        if (Unlocked.ContainsKey(PlatinumId) || !PlatinumNeeds.All(Unlocked.ContainsKey)) return new();
        // The platinum takes the latest time among its required trophies; if the last of them was
        // unlocked at 1700, the platinum gets 1700.
        long when = PlatinumNeeds.Max(id => Unlocked[id]);
        Unlocked[PlatinumId] = when;
        Append(PlatinumId, when);
        return new() { PlatinumId };
    }

    void Append(int id, long when)
    {
        try
        {
            // Failures are ignored, so the unlock still counts in memory even when the file write
            // fails.
            Directory.CreateDirectory(_userDir);
            File.AppendAllText(LogPath, $"{id} {when}\n");
            // Restamping after our own write stops RefreshLog from treating it as an outside
            // change.
            _logStamp = Stamp(LogPath);
        }
        catch { }
    }

    /// <summary>
    /// Reports whether the given file's bytes contain the ASCII format text "trophy %d unlocked"; a
    /// file that cannot be read gives false.
    /// </summary>
    public static bool RuntimeReportsTrophies(string probe)
    {
        try
        {
            byte[] needle = System.Text.Encoding.ASCII.GetBytes("trophy %d unlocked");
            return File.ReadAllBytes(probe).AsSpan().IndexOf(needle) >= 0;
        }
        catch { return false; }
    }
}
