namespace BloodborneLauncher.Core;

/// <summary>One of the game's trophies. Dlc marks The Old Hunters' ones, which never count toward the platinum.</summary>
public sealed record Trophy(int Id, string Name, string Description, Grade Grade, bool Dlc)
{
    /// <summary>Weighted by grade as on PlayStation: 180, 90, 30 and 15.</summary>
    public int Points => Grade switch { Grade.Platinum => 180, Grade.Gold => 90, Grade.Silver => 30, _ => 15 };

    public static string GradeName(Grade grade) => grade switch
    {
        Grade.Platinum => Localization.T("Platinum"),
        Grade.Gold => Localization.T("Gold"),
        Grade.Silver => Localization.T("Silver"),
        _ => Localization.T("Bronze"),
    };
}
