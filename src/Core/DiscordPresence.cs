using System.Buffers.Binary;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace BloodborneLauncher.Core;

/// <summary>Rich Presence through the player's own Discord application. The player sets
/// the name, art, buttons and timer on their own profile.
/// The name, art, buttons and timer only mean something once an application has been
/// made at https://discord.com/developers and its ID put in. The assets and buttons
/// below only exist on that player's app.</summary>
public static class DiscordPresence
{
    public static Choice[] Names => new[]
        {
            new Choice("My own Discord app", "custom"),
        };
    public static readonly Choice[] Pictures = new[]
    {
        new Choice("None", "none"),
        new Choice("Your own link", "url"),
    };
    public static string Version => Updater.CurrentLabel;

    /// <summary>The rich presence for these settings, or null when there is nothing to show
    /// (the status is not custom, or no valid ID is set).
    /// <paramref name="example"/> is only used when no game is live, for filling in the
    /// text in the settings window.</summary>
    public static Look LookOf(LauncherSettings s, LiveGameInfo? example = null)
    {
        // Nothing is shown unless the status is "custom" and the ID passes IsAppId; callers treat
        // null as "clear the presence".
        if (s.Str("discord_status") != "custom" || !IsAppId(s.Str("discord_app_id"))) return null;
        var game = LiveGame.Current ?? example;

        var place = s.Bool("discord_game_place");
        var stats = s.Bool("discord_game_stats");

        string Fill(string text) => FillIn(text, game, place, stats);
        string Text(string key, string fallback)
        {
            // A blank or whitespace-only setting falls back to the built-in text, and placeholders
            // are filled in either way.
            var own = s.Str(key).Trim();
            return Fill(own.Length > 0 ? own : fallback);
        }

        var picture = s.Str("discord_picture") == "url" && IsLink(s.Str("discord_image_url"))
            ? s.Str("discord_image_url").Trim() : "";
        var badge = IsLink(s.Str("discord_badge_url")) ? s.Str("discord_badge_url").Trim() : "";

        var buttons = new List<(string Label, string Url)>();
        foreach (var i in new[] { 1, 2 })
        {
            var label = s.Str($"discord_button{i}_label").Trim();
            var url = s.Str($"discord_button{i}_url").Trim();
            // At most two buttons, each kept only with a label and an https link; labels are cut
            // to 32 characters.
            if (label.Length > 0 && IsLink(url)) buttons.Add((Cut(label, 32), url));
        }

        var appId = s.Str("discord_app_id").Trim();
        var name = s.Str("discord_app_name").Trim();
        return new Look(
            appId,
            name.Length > 0 ? name : "Your app",
            Text("discord_details", (place ? Doing(game) : null) ?? "Hunting together"),
            Text("discord_state", (stats ? Progress(game) : null) ?? ""),
            picture,
            Text("discord_image_text", "Nightwatch Co-op"),
            badge,
            Fill(s.Str("discord_badge_text").Trim()),
            s.Bool("discord_timer"),
            buttons);
    }

    public static bool IsAppId(string text)
    {
        var trimmed = text.Trim();

        // Accepts 15 to 22 digits after trimming, so surrounding spaces are fine but any other
        // character is rejected.
        return trimmed.Length is >= 15 and <= 22 && trimmed.All(char.IsDigit);
    }

    public static bool IsLink(string text) =>
        Uri.TryCreate(text.Trim(), UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps;

    private static string Doing(LiveGameInfo game)
    {
        if (game == null) return null;
        if (game.BossName.Length > 0) return $"Fighting {game.BossName}";
        return game.Area.Length > 0 ? $"In {game.Area}" : null;
    }

    /// <summary>
    /// N0 follows the current culture, so 12345 echoes shows as "12,345" under en-US.
    /// </summary>
    private static string Progress(LiveGameInfo game) => game == null
        ? null
        : $"Level {game.Level} • {game.Echoes:N0} Blood Echoes • Insight {game.Insight}";

    private static string FillIn(string text, LiveGameInfo game, bool place, bool stats)
    {
        // With place or stats turned off, their placeholders become empty strings, so "{boss}"
        // turns into "".
        var where = place ? game : null;
        var numbers = stats ? game : null;

        return text.Replace("{version}", Version, StringComparison.OrdinalIgnoreCase)
            .Replace("{area}", where?.Area ?? "",                                StringComparison.OrdinalIgnoreCase)
            .Replace("{boss}", where?.BossName ?? "",                            StringComparison.OrdinalIgnoreCase)
            .Replace("{level}", numbers?.Level.ToString() ?? "",                 StringComparison.OrdinalIgnoreCase)
            .Replace("{echoes}", numbers?.Echoes.ToString("N0") ?? "",           StringComparison.OrdinalIgnoreCase)
            .Replace("{insight}", numbers?.Insight.ToString() ?? "",             StringComparison.OrdinalIgnoreCase);
    }

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>The activity as Discord wants it for the IPC SET_ACTIVITY command.
    /// Timestamps is the elapsed timer: Discord counts up from `start` on its own,
    /// so nothing has to send an update as time passes. Buttons put links on the
    /// rich presence.</summary>
    private static JsonObject ToActivity(Look look, DateTime? startedUtc)
    {
        var assets = new JsonObject();
        if (look.Image.Length > 0) assets["large_image"] = look.Image;
        // Texts under two characters are left out rather than sent, and longer ones are cut to
        // 128, the range Discord accepts for these fields.
        if (look.ImageText.Length >= 2) assets["large_text"] = Cut(look.ImageText, 128);
        if (look.Badge.Length > 0)
        {
            assets["small_image"] = look.Badge;
            if (look.BadgeText.Length >= 2) assets["small_text"] = Cut(look.BadgeText, 128);
        }

        var activity = new JsonObject { ["assets"] = assets };
        if (look.Details.Length >= 2) activity["details"] = Cut(look.Details, 128);
        if (look.State.Length >= 2) activity["state"] = Cut(look.State, 128);
        // Without a known start time the timer counts from now, so it restarts each time Update is
        // called with null.
        if (look.Timer) activity["timestamps"] = new JsonObject
        {
            ["start"] = new DateTimeOffset(startedUtc ?? DateTime.UtcNow).ToUnixTimeSeconds(),
        };

        if (look.Buttons.Count > 0)
        {
            var buttons = new JsonArray();
            foreach (var (label, url) in look.Buttons)
                buttons.Add(new JsonObject { ["label"] = label, ["url"] = url });
            activity["buttons"] = buttons;
        }

        return activity;
    }

    public sealed record Look(string AppId, string Name, string Details, string State,
        string Image, string ImageText, string Badge, string BadgeText, bool Timer,
        IReadOnlyList<(string Label, string Url)> Buttons);

    // The launcher process holds the only connection to Discord. Callers only
    // say what they want; the pipe stays up and follows the last thing said.

    private static readonly object Gate = new();
    private static NamedPipeClientStream _pipe;
    private static string _pipeApp = "";
    private static string _wantedApp = "";
    private static JsonObject _wanted;
    private static bool _dirty;
    private static CancellationTokenSource _loop;
    private static LauncherSettings _settings;
    private static bool _running;
    private static DateTime? _startedUtc;

    static DiscordPresence()
    {
        LiveGame.Changed += () =>
        {
            LauncherSettings settings;
            lock (Gate) settings = _settings;
            // Reuses the last settings and start time, so a change in area or stats never resets
            // the timer. Nothing happens when no game is running.
            if (settings != null && _running) Update(settings, true, _startedUtc);
        };
    }

    public static void Update(LauncherSettings s, bool gameRunning, DateTime? startedUtc)
    {
        lock (Gate)
        {
            _settings = s;
            _running = gameRunning;
            _startedUtc = startedUtc;
        }
        // LookOf runs outside the lock because it reads settings and LiveGame; only the result is
        // stored under the lock.
        var look = gameRunning ? LookOf(s) : null;

        lock (Gate)
        {
            _wanted = look == null ? null : ToActivity(look, startedUtc);
            // The app ID is left as it was when nothing is shown; the loop only reads it while
            // there is an activity to send.
            if (look != null) _wantedApp = look.AppId;
            _dirty = true;

            // A loop is also needed when there is nothing to show but a pipe is still open, so
            // that the presence gets cleared.
            if (_loop == null && (_wanted != null || _pipe != null))
            {
                _loop = new CancellationTokenSource();
                var token = _loop.Token;
                _ = Task.Run(() => Loop(token));
            }
        }
    }

    /// <summary>Called when the launcher closes, so the player does not stay "playing"
    /// while the launcher is gone. The connection also closes with the process itself.</summary>
    public static void Stop()
    {
        lock (Gate)
        {
            _loop?.Cancel();
            _loop = null;
            try { if (_pipe != null) Send(_pipe, 1, Activity(null)); } catch { }
            _pipe?.Dispose();
            _pipe = null;
        }
    }

    // Discord closes this pipe whenever its own app closes or updates. A launcher that
    // stops trying after one failed connect would lose Discord until it is restarted.
    // We try again slowly while there is something to say, and pick up a new presence
    // on the next round.
    private static async Task Loop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            JsonObject want;
            bool changed;
            string app;

            try
            {
                lock (Gate) { want = _wanted; changed = _dirty; _dirty = false; }
                lock (Gate) app = _wantedApp;

                // The handshake ties a pipe to one client ID, so changing the app means clearing
                // the old presence and connecting again.
                if (_pipe != null && want != null && app != _pipeApp)
                {
                    try { Send(_pipe, 1, Activity(null)); Receive(_pipe); } catch { }
                    _pipe.Dispose();
                    _pipe = null;
                }

                if (_pipe == null && want != null)
                {
                    _pipe = Connect(app);
                    _pipeApp = app;
                    // A new connection starts with no presence, so the wanted activity is always
                    // sent after connecting.
                    changed = _pipe != null;
                }

                if (_pipe != null && changed)
                {
                    Send(_pipe, 1, Activity(want)); Receive(_pipe);
                }

                // Only stop once there is truly nothing left to show: a new presence
                // may have been asked for while the pipe was being closed.
                if (_pipe != null && want == null)
                {
                    _pipe.Dispose();
                    _pipe = null;
                    // Checked again under the lock: if Update asked for a presence meanwhile, the
                    // loop keeps running, because Update does not start a second loop while _loop
                    // is set.
                    lock (Gate) { if (_wanted == null) { _loop = null; return; } }
                }
            }
            catch
            {
                // Discord closed or the frame did not arrive: send it all again once connected.
                _pipe?.Dispose();
                _pipe = null;
                // Forces the activity to be sent again after the next successful connect.
                lock (Gate) _dirty = true;
            }

            // Polls every 2 s while connected, so new updates go out within that time. Reconnect
            // attempts wait 20 s.
            try { await Task.Delay(_pipe == null ? 20000 : 2000, token); }
            catch (TaskCanceledException) { return; }
        }
    }

    private static NamedPipeClientStream Connect(string app)
    {
        // Tries discord-ipc-0 to -9 in order with 300 ms per attempt, so a full failed pass takes
        // about 3 s.
        for (var i = 0; i < 10; i++)
        {
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut);
            try
            {
                pipe.Connect(300);
                // Opcode 0 is the handshake. Later SET_ACTIVITY frames use opcode 1.
                Send(pipe, 0, new JsonObject { ["v"] = 1, ["client_id"] = app });
                Receive(pipe);
                return pipe;
            }
            catch { pipe.Dispose(); }
        }
        return null;
    }

    /// <summary>
    /// The activity is cloned because a JsonNode can only have one parent and _wanted is sent again
    /// after each reconnect. A null activity clears the presence for this process ID.
    /// </summary>
    private static JsonObject Activity(JsonObject activity) => new()
    {
        ["cmd"] = "SET_ACTIVITY",
        ["args"] = new JsonObject { ["pid"] = Environment.ProcessId, ["activity"] = activity?.DeepClone() },
        ["nonce"] = Guid.NewGuid().ToString(),
    };

    // The IPC pipe frames every message as opcode + length (both little-endian)
    // followed by that much JSON. Reading exactly the frame back is what keeps
    // the two sides in step; a frame that does not arrive whole means Discord
    // went away, and the caller retries until it comes back.

    private static void Send(Stream pipe, int opcode, JsonObject body)
    {
        var json = Encoding.UTF8.GetBytes(body.ToJsonString());
        // 8-byte header plus body: 100 bytes of JSON make a 108-byte frame.
        var data = new byte[8 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(0, 4), opcode);
        BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4, 4), json.Length);
        json.CopyTo(data, 8);
        pipe.Write(data);
        pipe.Flush();
    }

    private static void Receive(Stream pipe)
    {
        var head = new byte[8];
        pipe.ReadExactly(head);
        var length = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4, 4));
        // Lengths over 1 MiB (1,048,576) are treated as a broken stream instead of being
        // allocated, and the caller reconnects.
        if (length is < 0 or > 1 << 20) throw new IOException("bad Discord frame");
        pipe.ReadExactly(new byte[length]);
    }
}
