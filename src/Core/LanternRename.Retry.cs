namespace BloodborneLauncher.Core;

public static partial class LanternRename
{
    /// <summary>The updater's retry: the rename waits on the old-named launcher the same way.</summary>
    private static void Retry(Action work, int attempts) => Updater.Retry(work, attempts);
}
