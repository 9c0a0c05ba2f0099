namespace BloodborneLauncher.Core;

/// <summary>
/// One game's presence in the party screen: its id, port, level, player count and maximum, password and open flags,
/// build, host name, area and extra flags.
/// </summary>
public sealed record PartyAnnounce(uint Id,
    int Port, int Level, int Players, int Max, bool Password, bool Open,
    string Build, string Name, string Area, int Flags = 0);
