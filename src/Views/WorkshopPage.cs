namespace BloodborneLauncher.Views;

using static Core.Localization;

/// <summary>
/// The Workshop: the game's mods and the randomizer, one tab each. Other pages open a tab
/// through ShowSection("mods").
/// </summary>
public sealed class WorkshopPage : SectionPage
{
    public WorkshopPage() : base(T("Workshop"),
        [
            ("mods", T("Mods"), typeof(ModsPage)),
            ("randomizer", T("Randomizer"), typeof(RandomizerPage))
        ])
    {
    }
}
