/*
 * Runs a Python save-editing script as a resident child process and defines the records its JSON
 * answers deserialize into, plus a helper that writes a mods config enabling a single folder.
 * Worker sends one JSON request line on the child's stdin and reads one answer line from stdout,
 * with a one-slot semaphore so only one exchange runs at a time. Changing the user folder or mods
 * config stops the child, so the next request starts a fresh one with the new arguments. Run
 * returns the raw "result" JSON for Parse to turn into these records, or throws a localized error.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

internal static class SaveEditor
{
    /// <summary>
    /// Snake-case naming applies both to parsing answers and to serializing requests, so a property
    /// like MaxLevel matches "max_level".
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    /// <summary>
    /// Returns null when CuratedMods finds no folder; otherwise puts that folder's name alone in
    /// "order" and every other discovered name in "disabled". For example, discovered ["a",
    /// "nocturne", "b"] gives order ["nocturne"] and disabled ["a", "b"]. The parent directory is
    /// created first, so the write works on a fresh path.
    /// </summary>
    internal static string WriteNocturneOnlyConfig(string modsDir, string path)
    {
        string? folder = CuratedMods.FolderIn(modsDir);
        if (folder is null) return null;
        string nocturne = Path.GetFileName(folder);
        var config = new JsonObject
        {
            ["order"] = new JsonArray(nocturne),
            ["disabled"] = new JsonArray(Mods.Discover(modsDir).Where(n => n != nocturne).Select(n => (JsonNode)n).ToArray())
        };
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, config.ToJsonString() + "\n");
        return path;
    }

    /// <summary>
    /// Throws JsonException when the text deserializes to null, such as the literal null, so
    /// callers never receive a null result.
    /// </summary>
    internal static T Parse<T>(string text)
        => JsonSerializer.Deserialize<T>(text, Json) ?? throw new JsonException();

    /// <summary>
    /// The JSON "slot" value is stored as SlotNumber and shown one-based: slot 0 named Ana at level
    /// 10 with 500 echoes prints "1: Ana (10, 500)".
    /// </summary>
    internal sealed record Slot(
        [property: System.Text.Json.Serialization.JsonPropertyName("slot")] int SlotNumber,
        string Name, int Level, int Echoes)
    {
        // One line, not the positional record's member join
        public override string ToString() => $"{SlotNumber + 1}: {Name} ({Level}, {Echoes})";
    }

    internal sealed record Character(string Name, Dictionary<string, int> Stats, int Level, int Echoes, int Insight, int NgCycle);

    /// <summary>
    /// Settable properties with snake-case names; Kind and Hand start as empty strings rather than
    /// null when the answer leaves them out.
    /// </summary>
    internal sealed class Item
    {
        public int Section { get; set; }
        public int Slot { get; set; }
        public int Number { get; set; }
        public string Kind { get; set; } = "";
        public string Name { get; set; }
        public int Count { get; set; }
        public int? Level { get; set; }
        public int? MaxLevel { get; set; }
        public string Hand { get; set; } = "";
        public string Icon { get; set; }
        public bool Locked { get; set; }
        public Gem Gem { get; set; }
        public Socket[] Sockets { get; set; }
    }

    internal sealed record Gem(long Handle, int Type, int Shape,
        int? Sort, bool Cursed, GemEffect[] Effects, Holder SocketedIn = null, long Gen = 0);

    internal sealed record GemPreview(string Name, string Icon, bool Cursed);

    internal sealed record GemEffect(int Id, string Text);

    // The bowl a relic is hanging in, when the record says so
    internal sealed record Holder(int? Number, string Name);

    internal sealed record Socket(int Shape, string Gem);

    // One switch: its id, the meaning the game gives it, and whether it is thrown
    internal sealed record Flag(int Id, string Kind, string Group, string Label, bool On);

    internal sealed record Findings(bool Phantom, string[] DuplicateKeys, bool WorldEmpty);

    /// <summary>
    /// Flags, Findings and Moon are optional and stay null when not supplied.
    /// </summary>
    internal sealed record Snapshot(string Revision, Character Character, Item[] Items,
        Flag[] Flags = null, Findings Findings = null, int? Moon = null);

    internal sealed record Backup(string Name, string Path, string Reason)
    {
        /// <summary>
        /// Only the name is returned, not the path or reason.
        /// </summary>
        public override string ToString() => Name;
    }
    internal sealed record WriteResult(string Backup);

    // Resident, answering requests on a pipe
    internal sealed class Worker : IDisposable
    {
        private LauncherSettings _settings;
        /// <summary>
        /// Guards _process, _userDir and _modsConfig; every request and every setting change waits
        /// on it, so they never interleave on the pipe.
        /// </summary>
        private readonly SemaphoreSlim _turn = new(1, 1);
        private Process _process;
        /// <summary>
        /// Null means the folder from the settings is used, as UserDir shows.
        /// </summary>
        private string _userDir;
        private string _modsConfig;

        public Worker(LauncherSettings settings) => _settings = settings;

        internal string UserDir => _userDir ?? GameEnvironment.UserDir(_settings);

        /// <summary>
        /// The comparison ignores case, so the same folder in different case keeps the running
        /// child; a real change stops it so the next request passes the new --user.
        /// </summary>
        internal async Task UseUserDir(string folder)
        {
            await _turn.WaitAsync();
            try
            {
                if (string.Equals(_userDir, folder, StringComparison.OrdinalIgnoreCase)) return;
                _userDir = folder;
                Stop();
            }
            finally { _turn.Release(); }
        }

        internal async Task UseModsConfig(string path)
        {
            await _turn.WaitAsync();
            try
            {
                if (string.Equals(_modsConfig, path, StringComparison.OrdinalIgnoreCase)) return;
                _modsConfig = path;
                Stop();
            }
            finally { _turn.Release(); }
        }

        /// <summary>
        /// PYTHONUTF8 puts Python in UTF-8 mode so names pass through the pipes intact. Arguments
        /// go through ArgumentList, so paths with spaces need no quoting. Without a set config,
        /// Mods.ProfilePath is passed.
        /// </summary>
        private Process Start()
        {
            var start = new ProcessStartInfo(Paths.SeamlessPython)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Paths.PortDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            start.Environment["PYTHONUTF8"] = "1";
            foreach (string a in new[] { Path.Combine(Paths.SeamlessScripts, "saveedit_cli.py"), "worker",
                "--user", UserDir, "--kind", "solo",
                "--game", GameEnvironment.GameDir(_settings),
                "--mods", GameEnvironment.ModsDir(_settings),
                "--mods-config", _modsConfig ?? Mods.ProfilePath,
                "--allow-running" })
                start.ArgumentList.Add(a);
            var process = Process.Start(start) ?? throw new IOException(Localization.T("Could not open the save editor data."));
            // Stderr is read asynchronously and discarded; an unread full stderr buffer could
            // block the child and stall the stdout answer.
            process.ErrorDataReceived += (_, _) => { }; // Drained so it cannot fill up
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>
        /// Starts the child lazily and expects exactly one answer line per request line. Returns
        /// null when the pipe fails or stdout has ended, which Run treats as a dead worker. Callers
        /// must hold _turn.
        /// </summary>
        private async Task<string> Exchange(string request)
        {
            _process ??= Start();
            try
            {
                await _process.StandardInput.WriteLineAsync(request);
                await _process.StandardInput.FlushAsync();
                return await _process.StandardOutput.ReadLineAsync();
            }
            catch (Exception error) when (
                error is IOException or ObjectDisposedException or InvalidOperationException)
            { return null; }
        }

        /// <summary>
        /// The request is one JSON object with keys command, kind, slot, backup and edit; unset
        /// ones are written as null.
        /// </summary>
        internal async Task<string> Run(string command, string kind, int? slot = null,
            object edit = null, string backup = null)
        {
            // Only the reading commands may retry on a worker that just exited
            bool writes = command == "apply" || command == "restore";
            string request = JsonSerializer.Serialize(new
            {
                command,
                kind,
                slot,
                backup,
                edit
            }, Json);
            await _turn.WaitAsync();
            try
            {
                string answer = await Exchange(request);
                // A null answer means the child died or closed its output; it is stopped first so
                // the retry's Exchange starts a new one.
                if (answer is null)
                {
                    Stop();
                    // This writer may already have committed before the pipe closed; re-asking it
                    // could write twice, so it fails and the next attempt starts a fresh worker.
                    if (writes)
                        throw new IOException(Localization.T("Could not open the save editor data."));
                    answer = await Exchange(request)
                        ?? throw new IOException(Localization.T("Could not open the save editor data."));
                }
                // A "result" property is returned unparsed; otherwise the "type" property picks
                // the error text, and an answer with neither gets the generic message.
                using var document = JsonDocument.Parse(answer);
                if (document.RootElement.TryGetProperty("result", out var result))
                    return result.GetRawText();
                string type = document.RootElement.TryGetProperty("type", out var t) ? t.GetString() : "";
                // An edit conflict gets its own sentence; anything else stays generic so a
                // remote cause or internal error is never shown raw
                throw new InvalidOperationException(type == "EditConflict"
                    ? Localization.T("The save changed. Open the slot again before applying edits.")
                    : Localization.T("Could not complete the save operation. Check the values and save folder, then try again."));
            }
            finally { _turn.Release(); }
        }

        /// <summary>
        /// Closing stdin lets the script see end of input and exit; after one second it is killed.
        /// Errors from an already exited process are ignored, and the handle is always disposed and
        /// cleared so the next Exchange restarts it.
        /// </summary>
        private void Stop()
        {
            if (_process is null) return;
            try
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(1000)) _process.Kill();
            }
            catch (Exception error) when (
                error is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            { /* Already gone */ }
            _process.Dispose();
            _process = null;
        }

        public void Dispose() => Stop();
    }
}
