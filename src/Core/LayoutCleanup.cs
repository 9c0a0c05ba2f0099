namespace BloodborneLauncher.Core;

using System.IO;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Removes what an old flat Nightwatch Co-op package leaves behind after a new update moves BBPlayer into
/// its engine folder.
///
/// Only on a package that carries package.json and the moved engine are leftovers listed:
/// - OldEngine: the loose engine files at the package root
/// - OldEnginePatches: old patch files under patches
/// - engine\scripts and engine\tools, once the current tools are in place
/// Anything present at the package root that is not on these lists is left exactly as it was.
/// </summary>
public static class LayoutCleanup
{
    /// <summary>
    /// Names relative to the package root. They may be files or folders.
    /// </summary>
    private static readonly string[] OldEngine =
{
    // out/ is BBPlayer's own output, engine/out after the move.
    "out", "scripts", "tools", "fsr4_shaders", "fsr4vk", "licenses", "gamecontrollerdb.txt"
};

    private static readonly string[] OldEnginePatches = { "Bloodborne.xml", "Bloodborne-1.09-sites.json", "redzone.json" };

    /// <summary>
    /// Returns an empty list unless every layout check passes. Root entries come first, then
    /// patches, then engine\scripts and engine\tools.
    /// </summary>
    public static List<string> Leftovers(string package)
    {
        List<string> found = new();

        // Only on a package whose engine lives in a folder of its own, that carries package.json
        // and the moved engine (engine\out\bb-probe.exe).
        if (string.IsNullOrEmpty(package)
            || Paths.EngineDirOf(package) == package
            || !File.Exists(Path.Combine(package, "package.json"))
            || !File.Exists(Path.Combine(package, "engine", "out", "bb-probe.exe")))
        {
            return found;
        }

        foreach (string name in OldEngine)
        {
            string path = Path.Combine(package, name);
            // Both are checked, since the list mixes folders with files such as
            // gamecontrollerdb.txt.
            if (Directory.Exists(path) || File.Exists(path))
            {
                found.Add(path);
            }
        }

        foreach (string name in OldEnginePatches)
        {
            string path = Path.Combine(package, "patches", name);
            if (File.Exists(path))
            {
                found.Add(path);
            }
        }

        // The legacy launcher scripts are only deleted when the current tools are there to
        // have replaced them.
        if (File.Exists(Path.Combine(package, "engine", "out", "bb-start.exe")))
        {
            foreach (string dir in new[] { "scripts", "tools" })
            {
                string path = Path.Combine(package, "engine", dir);
                if (Directory.Exists(path))
                {
                    found.Add(path);
                }
            }
        }

        return found;
    }

    private static void Remove(string path)
    {
        // Bloodborne.xml is set aside as a .bak instead of deleted.
        if (Path.GetFileName(path) == "Bloodborne.xml" && File.Exists(path))
        {
            // An earlier Bloodborne.xml.bak is replaced.
            File.Move(path, path + ".bak", overwrite: true);
            return;
        }

        if (File.Exists(path))
        {
            // File.Delete fails on a read-only file, so its attributes are reset first.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return;
        }

        // A directory: emptied first, but reparse points (a junctioned engine\out) are never
        // followed into.
        DirectoryInfo dir = new(path);
        if (!dir.Exists)
        {
            return;
        }

        dir.Attributes &= ~FileAttributes.ReadOnly;
        // A link is removed as a link, without touching its target's contents.
        if (dir.LinkTarget == null)
        {
            foreach (FileSystemInfo child in dir.EnumerateFileSystemInfos())
            {
                Remove(child.FullName);
            }
        }
        // Non-recursive: this only succeeds once the children above are gone, and it throws when
        // one was left.
        dir.Delete(false);
    }

    /// <summary>Removes the leftovers (off the UI thread, with a small window showing progress)
    /// and returns what could not be removed.</summary>
    public static List<string> Run(string package)
    {
        // No window is shown when there is nothing to remove.
        List<string> leftovers = Leftovers(package);
        List<string> failed = new();
        if (leftovers.Count == 0)
        {
            return failed;
        }

        // A removal that could take a moment should never be a silent one.
        ProgressBar bar = new() { Height = 6, Minimum = 0, Maximum = leftovers.Count, Margin = new Thickness(0, 14, 0, 0) };
        Window window = new()
        {
            Title = "Nightwatch Co-op",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            WindowStyle = WindowStyle.ToolWindow,
            Topmost = true,
            Content = new StackPanel
            {
                Margin = new Thickness(22),
                Children =
                {
                    new TextBlock { Text = "New version: cleaning up", FontSize = 16, FontWeight = FontWeights.SemiBold },
                    new TextBlock
                    {
                        Text = "Removing the old engine files from the Nightwatch Co-op folder. Your saves, settings and mods stay. Please wait…",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 8, 0, 0)
                    },
                    bar
                }
            }
        };
        // The window stays open until every leftover was tried.
        bool done = false;
        window.Closing += (_, e) => e.Cancel = !done;
        // Removals run on the thread pool one at a time. Each await resumes on the UI thread, so
        // the bar and the failed list are only touched there.
        window.Loaded += async (_, _) =>
        {
            for (int i = 0; i < leftovers.Count; i++)
            {
                string path = leftovers[i];
                try
                {
                    await Task.Run(() => Remove(path));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A leftover still in use is reported back.
                    failed.Add(path);
                }

                // Advances on failures too, so the bar always reaches Maximum.
                bar.Value = i + 1;
            }

            // Closing ends ShowDialog below, so Run returns only after every leftover was tried.
            done = true;
            window.Close();
        };

        ShutdownMode previous = Application.Current.ShutdownMode;
        // Under the default shutdown modes, closing this window could end the application when it
        // is the only or main window. The previous mode is restored after the dialog closes.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.ShowDialog();
        Application.Current.ShutdownMode = previous;
        return failed;
    }
}
