using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace BloodborneLauncher.Core;

/// <summary>
/// The launcher's side of a running party session: the status the party link reports, the party save
/// tool, and commands handed to the running game through its user folder.
/// </summary>
public static class SeamlessSession
{
    /// <summary>The party link's status, named as its JSON is: this player's role ("host" or "guest"),
    /// the session state, its detail and alert texts, the last event, and who is in the party.</summary>
    public sealed class Status
    {
        public string? role { get; init; }
        public string? state { get; init; }
        public string? detail { get; init; }
        public string? alert { get; init; }
        public string? @event { get; init; }
        public List<Member>? members { get; init; }
    }

    /// <summary>One player in the party; <c>local</c> is this machine's own.</summary>
    public sealed class Member
    {
        public string? name { get; init; }
        public bool local { get; init; }
    }

    /// <summary>The file the party link reads commands from, one "command argument" line.</summary>
    private const string CommandFile = "party_command.txt";

    /// <summary>The file the party link writes its <see cref="Status"/> to, as JSON.</summary>
    public const string StatusFile = "party_status.json";

    /// <summary>
    /// The party link's status in a user folder. Null when there is none, when it can't be read, or when it
    /// is older than this launch (with the two seconds of slack the host's mods file has).
    /// </summary>
    public static Status? ReadStatus(string userDir, DateTime notBeforeUtc)
    {
        var path = Path.Combine(userDir, StatusFile);
        try
        {
            return File.Exists(path) && File.GetLastWriteTimeUtc(path) >= notBeforeUtc.AddSeconds(-2)
                ? JsonSerializer.Deserialize<Status>(File.ReadAllText(path))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>The save tool's offline commands (list, copy) on the current saves folder.</summary>
    public static Task<string> OfflineTool(LauncherSettings s, string command, string[] args) =>
        RunSaveTool(GameEnvironment.UserDir(s), "offline", [command, .. args]);

    /// <summary>The save tool's party save actions on the current saves folder.</summary>
    public static Task<string> SaveTool(LauncherSettings s, string action, string[] args) =>
        RunSaveTool(GameEnvironment.UserDir(s), action, args);

    /// <summary>
    /// Runs party_save_tool.py with the seamless Python on a saves folder and hands back what it printed.
    /// A failing run throws with what it printed, such as the slots a check found damaged, or else with its
    /// last error line.
    /// </summary>
    public static async Task<string> RunSaveTool(string userDir, string action, params string[] args)
    {
        var start = new ProcessStartInfo(Paths.SeamlessPython)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Paths.PortDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // UTF-8 pipes, so character names survive the round trip.
        start.Environment["PYTHONUTF8"] = "1";
        foreach (string a in new[] { Path.Combine(Paths.SeamlessScripts, "party_save_tool.py"), action, "--user", userDir }.Concat(args))
            start.ArgumentList.Add(a);
        using var process = Process.Start(start) ?? throw new IOException(Localization.T("Could not start the party save tool."));
        // Both pipes are read at once, so neither can fill up and stall the tool.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException((await output).Trim() is { Length: > 0 } printed ? printed
                : (await errors).Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0)
                ?? Localization.T("The party save tool failed."));
        return (await output).Trim();
    }

    /// <summary>
    /// Hands a command to the running game: written beside and moved into place, so the party link never
    /// reads half a line.
    /// </summary>
    public static void PostCommand(string userDir, string command, string argument)
    {
        var path = Path.Combine(userDir, CommandFile);
        File.WriteAllText(path + ".new", $"{command} {argument}".TrimEnd() + "\n");
        File.Move(path + ".new", path, overwrite: true);
    }
}
