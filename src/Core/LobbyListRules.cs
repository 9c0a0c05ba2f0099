using WPFMessageBox = System.Windows.MessageBox;

namespace BloodborneLauncher.Core;

/// Lobby-list filtering
/// Hides full, wrong-build or password games on request and sorts the
/// ones that can't be joined last. Returns the shown games, the fetched
/// count and how many were hidden.
public static class LobbyListRules
{
    /// <summary>
    /// Hidden is the fetched count minus the shown count. The sort key puts false before true, so
    /// joinable games come first.
    /// </summary>
    public static (List<LobbyGame> Games, int Fetched, int Hidden) Apply(
        IEnumerable<LobbyGame> source,
        string? buildPrefix, bool hideFull, bool hideWrongBuild, bool noPassword)
    {
        // Materialised once so that the filter and the fetched count see the same snapshot.
        var list = source.ToList();
        var games = list
            .Where(g => (!hideFull || g.Players < g.Max)
                && (!hideWrongBuild || PartyDiscovery.BuildMatches(g.Build, buildPrefix))
                && (!noPassword || !g.Password))
            // OrderBy is stable: the host's order is kept within each group.
            .OrderBy(g => g.Players >= g.Max || g.Password
                || !PartyDiscovery.BuildMatches(g.Build, buildPrefix))
            .ToList();
        return (games, list.Count, list.Count - games.Count);
    }
}
