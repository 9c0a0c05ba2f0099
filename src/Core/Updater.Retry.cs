namespace BloodborneLauncher.Core;

public static partial class Updater
{
    /// <summary>
    /// Runs a file operation again while it fails on a file another process still holds (an exiting
    /// launcher, a virus scanner), a short wait between tries. The last try's failure is thrown.
    /// </summary>
    internal static void Retry(Action work, int attempts = 10)
    {
        for (var i = 1; ; i++)
        {
            try { work(); return; }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && i < attempts)
            {
                Thread.Sleep(250);
            }
        }
    }
}
