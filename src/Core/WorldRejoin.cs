using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace BloodborneLauncher.Core;

/// <summary>
/// Make joining a host's world work when their mods differ from yours.
///
/// The host's mods label comes from one of two places:
///   * the "[host mods: &lt;label&gt;] " prefix in the session status text;
///   * the refusal detail "(the host's mods: &lt;label&gt;)";
///   * or, taking precedence, our own session file <see cref="HostModsFile"/>.
///
/// When a label is known and this launch has a recipe that builds a world, the game is stopped,
/// the world is built and the join is tried again — at most once per host.
/// </summary>
public static class WorldRejoin
{
    public const string HostModsFile = "party_host_mods.txt";

    /// <summary>The characters a mods label may hold, capped at 255 of them.</summary>
    private const string LabelChars = @"[a-z0-9@._:+\-]{1,255}";

    private static readonly Regex Prefix = new(@"\[host mods: (" + LabelChars + @")\] ",
        RegexOptions.CultureInvariant);

    private static readonly Regex Suffix = new(@"\(the host's mods: (" + LabelChars + @")\)",
        RegexOptions.CultureInvariant);

    // ----------------------------------------------------------------- the last lobby this machine joined

    public sealed record JoinTarget(string Code, string Password, Dictionary<string, string>? HostOptions);

    /// <summary>The lobby this machine last joined.</summary>
    public static JoinTarget? LastJoin { get; private set; }

    public static void Started(string code, string password, Dictionary<string, string>? hostOptions) =>
        LastJoin = new JoinTarget(code, password, hostOptions is null ? null : new(hostOptions));

    public static void Forget() => LastJoin = null;

    // ----------------------------------------------------------------- the pipeline

    /// <summary>
    /// The name of the first remote member that has one, or an empty string.
    /// </summary>
    public static string HostName(SeamlessSession.Status? status) =>
        status?.members?.FirstOrDefault(m => m is { local: false } && !string.IsNullOrWhiteSpace(m.name))?.name ?? "";

    /// <summary>
    /// The host's identity label, from the two places it appears in the text. The prefix first.
    /// Returns null when no valid label is found.
    /// </summary>
    public static string? LabelFromText(string? text)
    {
        // The prefix is tried first. A prefix match that fails validation falls through to the
        // suffix instead of ending the search.
        foreach (var rx in new[] { Prefix, Suffix })
        {
            var m = rx.Match(text ?? "");
            if (m.Success && Valid(m.Groups[1].Value)) return m.Groups[1].Value;
        }
        return null;
    }

    /// <summary>
    /// Our own session file (&lt;userDir&gt;/party_host_mods.txt). A file older than this launch
    /// (with two seconds of slack) belongs to an earlier session and is ignored, as is one that is
    /// too large or does not hold a valid label.
    /// </summary>
    public static string? ReadHostModsFile(string userDir, DateTime notBeforeUtc)
    {
        try
        {
            var path = Path.Combine(userDir, HostModsFile);
            var info = new FileInfo(path);
            // Two seconds of slack: for a launch at t=10 s, a file written at 8.5 s is accepted
            // and one written at 7.9 s is not. The existence check comes first, so a missing file
            // never reaches the timestamp test.
            if (!File.Exists(path) || info.LastWriteTimeUtc < notBeforeUtc.AddSeconds(-2)) return null;
            // A label line is a few dozen bytes. Anything else is not ours.
            if (info.Length > 512) return null;
            // Trim drops a trailing line break, so a label written as a line still validates.
            var s = File.ReadAllText(path).Trim();
            return Valid(s) ? s : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>ASCII only, and accepted as a mods label by the lobby.</summary>
    private static bool Valid(string label) =>
        label.All(c => c < 128) && VpnLobby.ValidModsLabel(Encoding.ASCII.GetBytes(label));

    /// <summary>
    /// Did the host refuse the last join? Only for a guest, and only when the status reads as a
    /// refusal or carries a label.
    /// </summary>
    public static string? RefusedHostLabel(SeamlessSession.Status? status, string userDir, DateTime gameStartUtc)
    {
        if (status is not { role: "guest" }) return null;
        // Null fields join as empty strings, so the text is never null.
        var text = status.detail + "\n" + status.alert + "\n" + status.@event;
        // A label found in the text counts as a refusal on its own, even when neither the state
        // nor the text mentions one.
        var refused = (status.state ?? "").Contains("reject", StringComparison.OrdinalIgnoreCase)
                   || (status.state ?? "").Contains("refus", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("refused", StringComparison.OrdinalIgnoreCase)
                   || LabelFromText(text) != null;
        if (!refused) return null;
        // The session file wins over the status text. A label in the text is used only when the
        // file is missing, stale, too large or invalid.
        return ReadHostModsFile(userDir, gameStartUtc) ?? LabelFromText(text);
    }

    // ----------------------------------------------------------------- one guarded re-try per host

    /// <summary>The last host label a re-try was made for.</summary>
    private static string? _tried;

    public enum Answer { None, Build }

    /// <summary>Build only when the host's label is known, the advice is to build a world, and this host was not tried yet.</summary>
    public static Answer Decide(string? hostLabel, JoinChoice advice) =>
        hostLabel != null && advice.Kind == JoinKind.BuildWorld && _tried != hostLabel
            ? Answer.Build : Answer.None;

    /// <summary>
    /// Stop the game, build the host's world with the given advice and join again, reporting
    /// progress along the way. One attempt per host. Returns true when it did something.
    /// </summary>
    public static async Task<bool> RunAsync(
        string? hostLabel, JoinChoice advice,
        Func<Task> stopGame, Func<JoinChoice, Action<double, string>, Task> build,
        Func<Task> joinAgain, Action<double, string> progress)
    {
        if (Decide(hostLabel, advice) != Answer.Build) return false;
        // Marked before any await, so a failure in stopping, building or joining still uses up
        // this host's one attempt. Only the latest host is remembered: after hosts A, B, A, host A
        // is tried again.
        _tried = hostLabel;
        progress(0, Localization.T("Building the host's world…"));
        await stopGame();
        await build(advice, (fraction, step) => progress(fraction, Localization.T("Building the host's world…") + " " + step));
        progress(1, Localization.T("Joining again…"));
        await joinAgain();
        return true;
    }

    /// <summary>
    /// The automatic retry, while a guest's game runs: when the party link's status says the host refused
    /// the join over its mods, the host's startup rules are adopted, then <see cref="RunAsync"/> stops the
    /// game, builds the host's world and starts the last join again, each step reported.
    /// </summary>
    public static async Task<bool> RetryRefusedAsync(LauncherSettings s, IniFile ini, GameRunner game,
        Func<Task> stopGame, Action startGame, Action<string> report)
    {
        string userDir = GameEnvironment.UserDir(s);
        DateTime started = game.StartedAt.ToUniversalTime();
        SeamlessSession.Status? status = SeamlessSession.ReadStatus(userDir, started);
        if (LastJoin is not { } last || RefusedHostLabel(status, userDir, started) is not { } label) return false;
        foreach (string key in SeamlessSettings.TakeHostStartupRules(s, ini, status!))
            report(Localization.F($"Took the host's rule: {SeamlessSettings.StartupRuleLabel(key)}"));
        // A host tried already gets no build from Decide: the manifest and the local mods are not read again at
        // each look at the status.
        if (_tried == label) return false;
        string modsDir = GameEnvironment.ModsDir(s);
        // The manifest is asked for only when the host's world is built on a Nocturne version.
        ModManifest? manifest = null;
        if (CuratedMods.NocturneOf(label) is not null)
            try { manifest = await CuratedMods.FetchManifestAsync(); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException or InvalidDataException) { }
        // Reading the local mods hashes folders, so it runs off the calling thread.
        JoinChoice advice = CuratedMods.JoinAdvice(label, await Task.Run(() => CuratedMods.Local(s, modsDir, manifest)),
            manifest?.Versions.Select(v => v.Version).ToList());
        string host = HostName(status) is { Length: > 0 } name ? name : Localization.T("The host");
        async Task Stop()
        {
            report(Localization.F($"{host} refused the join over their mods ({label}): the game stops."));
            await stopGame();
            // The game's exit is handled on its own thread; the new start waits for it.
            while (game.Running) await Task.Delay(100);
        }
        Task Join()
        {
            // As a join from the Co-op page: the start reads these, and they are cleared whatever it does.
            SeamlessSettings.PendingJoin = (last.Code, last.Password);
            SeamlessSettings.PendingHostOptions = last.HostOptions;
            try { startGame(); }
            finally
            {
                SeamlessSettings.PendingJoin = null;
                SeamlessSettings.PendingHostOptions = null;
            }
            return Task.CompletedTask;
        }
        string? said = null;
        return await RunAsync(label, advice, Stop,
            (choice, step) => CuratedMods.UseWorldAsync(s, modsDir, choice, manifest, null, hostLabel: label, buildProgress: step),
            Join, (_, step) => { if (step != said) report(said = step); });
    }

    /// <summary>For tests: forget the one-attempt-per-host guard.</summary>
    public static void Reset() => _tried = null;
}
