using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace BloodborneLauncher.Core;

/// <summary>Puts text on the Windows clipboard, riding out the races that fail it, such as another app
/// still holding the clipboard open.</summary>
public static class ClipboardText
{
    /// <returns>Whether the text ended up on the clipboard.</returns>
    public static bool Set(string text)
    {
        // Up to 10 tries with a 50 ms wait after each failure, about half a second in all, then
        // one last check. WPF's Clipboard needs an STA thread.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                // copy=true: the text stays on the clipboard after this app exits
                Clipboard.SetDataObject(text, true);
                return true;
            }
            catch (ExternalException)
            {
                // another app holds the clipboard: the text may have landed anyway, else wait and try again
                if (Holds(text)) return true;
                Thread.Sleep(50);
            }
        }
        return Holds(text);
    }

    /// <returns>Whether the clipboard holds this text now.</returns>
    static bool Holds(string text)
    {
        // Reading can fail for the same reason as writing, and a failed read counts as not held.
        try { return Clipboard.ContainsText() && Clipboard.GetText() == text; }
        catch (ExternalException) { return false; }
    }
}
