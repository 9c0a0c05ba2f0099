/*
 * Defines the "More" section page, whose three subpages are trophies, engine settings and the log.
 */
namespace BloodborneLauncher.Views;

using static Core.Localization;

public sealed class MorePage : SectionPage
{
    public MorePage() : base(T("More"),
        [
            ("trophies", T("Trophies"), typeof(TrophiesPage)),
            ("engine", T("Engine"), typeof(EnginePage)),
            ("output", T("Log"), typeof(OutputPage))
        ])
    {
    }
}
