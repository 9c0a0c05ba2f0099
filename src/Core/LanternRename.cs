using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BloodborneLauncher.Core;

/// <summary>
/// One-time rename of the launcher executable to "Nightwatch Co-op.exe".
/// Run under an old name, the launcher copies itself to the new name and starts that copy.
/// Run under the new name, it points shortcuts at the new exe and removes the old copies,
/// in a small window when the work is worth showing, otherwise quietly in the background.
/// </summary>
public static partial class LanternRename
{
    // The old exe was a throwaway stub, well under a megabyte; the launcher never is.
    private const long ForwarderMaxBytes = 1_000_000;

    /// <summary>
    /// Migrate the exe, if there's anything to migrate: copy and restart under the new name
    /// when launched under an old one, otherwise retarget the shortcuts and clear the old
    /// copies. Returns true when Main should stop, because it started the renamed copy.
    /// </summary>
    public static bool Run(string[] args)
    {
        try
        {
            var self = Environment.ProcessPath;
            // Without a path for this process there's nothing to compare or copy from, so the
            // launch continues unchanged.
            if (self == null) return false;

            var dir = Path.GetDirectoryName(self)!;
            var renamed = Path.Combine(dir, "Nightwatch Co-op.exe");

            // Compared case-insensitively, as Windows file names are.
            bool launchedUnderOldName = System.Linq.Enumerable.Any(Updater.OldExeNames,
                name => string.Equals(Path.GetFileName(self), name, StringComparison.OrdinalIgnoreCase));

            if (launchedUnderOldName)
            {
                // The copy runs inside the dialog. It happens when the new exe is missing, is only
                // forwarder-sized (under ForwarderMaxBytes), or is older than this file, so a
                // current full copy is never overwritten.
                Show(new List<(string Text, Action Work)>
                {
                    ("Renaming the launcher to Nightwatch Co-op.exe",
                        () => { if (!File.Exists(renamed) || new FileInfo(renamed).Length < ForwarderMaxBytes
                                || File.GetLastWriteTimeUtc(renamed) < File.GetLastWriteTimeUtc(self))
                                   Retry(() => File.Copy(self, renamed, overwrite: true), attempts: 10); }),
                });

                // Checked after the dialog, because a failed copy is swallowed by the step loop
                // and only shows up as a missing file.
                if (!File.Exists(renamed))
                    return false; // couldn't copy it; run the old one rather than leave them with nothing

                // UseShellExecute is off, so the path and args go straight to the new process and
                // the working directory stays the launcher's folder.
                Process.Start(new ProcessStartInfo(renamed, args) { UseShellExecute = false, WorkingDirectory = dir });
                return true;
            }

            var steps = new List<(string Text, Action Work)>();
            var quietSteps = new List<Action>();
            bool worthShowing = false;

            foreach (var old in Updater.OldExeNames)
            {
                var path = Path.Combine(dir, old);
                if (File.Exists(path))
                {
                    // Shortcuts are found while the old file still exists. The retarget step is
                    // added before the delete, so links are moved before their target disappears.
                    var shortcuts = Shortcuts.Pointing(path);
                    if (shortcuts.Count > 0)
                        steps.Add(($"Pointing {shortcuts.Count} shortcut(s) at {"Nightwatch Co-op.exe"}",
                            () => Shortcuts.Retarget(shortcuts, renamed)));

                    // Forty tries, since the old-named process that started this one may still be
                    // exiting and holding the file. The same delegate serves the window and the
                    // quiet path.
                    Action clear = () => Retry(() => File.Delete(path), attempts: 40);
                    steps.Add(("Removing " + old, clear));
                    quietSteps.Add(clear);

                    // Only a full-size copy, or one that shortcuts point at, is worth a window;
                    // a small one is just a forwarder stub and goes quietly
                    worthShowing |= new FileInfo(path).Length > ForwarderMaxBytes || shortcuts.Count > 0;
                }
            }

            if (worthShowing)
                Show(steps);
            else if (quietSteps.Count > 0)
                _ = Task.Run(() => { foreach (var work in quietSteps) try { work(); } catch { } });
        }
        catch
        {
            // never fail to launch over a rename
        }
        return false;
    }

    private static void Show(List<(string Text, Action Work)> steps)
    {
        // No steps means no window, and the shutdown mode is left untouched.
        if (steps.Count == 0) return;

        var status = new TextBlock { Margin = new Thickness(0, 10, 0, 0), Opacity = 0.8 };
        var bar = new ProgressBar { Height = 6, Minimum = 0, Maximum = steps.Count, Margin = new Thickness(0, 12, 0, 0) };
        var window = new Window
        {
            Title = "Nightwatch Co-op",
            Width = 440,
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
                    new TextBlock { Text = "Updating to Nightwatch Co-op", FontSize = 16, FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = "The launcher has a new name. Renaming files and fixing shortcuts; your game, saves, settings and mods stay as they are. Don't close this window: it takes a few seconds.",
                                     TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) },
                    status,
                    bar,
                },
            },
        };

        // Closing early would skip what's left; keep the window up until every step has run.
        window.Closing += (_, e) => e.Cancel = bar.Value < steps.Count;

        window.Loaded += async (_, _) =>
        {
            for (int i = 0; i < steps.Count; i++)
            {
                status.Text = steps[i].Text + "…";
                var work = steps[i].Work;
                // Work runs on the thread pool so the window keeps painting. A failed step is
                // skipped, not retried.
                try { await Task.Run(work); }
                catch { }
                // Advanced even after a failure. The Closing guard compares this value with the
                // step count, so the window can still close once every step has been tried.
                bar.Value = i + 1;
            }
            status.Text = "Done.";
            // Leaves "Done." on screen briefly before closing.
            await Task.Delay(400);
            window.Close();
        };

        // Closing this dialog must not end the application, so shut down explicitly while it's open
        var previousShutdownMode = System.Windows.Application.Current.ShutdownMode;
        System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        window.ShowDialog();
        // Restored after the dialog so the application's normal shutdown behaviour returns.
        System.Windows.Application.Current.ShutdownMode = previousShutdownMode;
    }

    internal static class Shortcuts
    {
        private static IEnumerable<string> Folders()
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
        }

        /// <summary>Shortcuts on the desktop, in Start and in the taskbar that point at this exact file.</summary>
        public static List<string> Pointing(string target)
        {
            var hits = new List<string>();
            dynamic? shell = Shell();
            if (shell == null) return hits; // no WScript: leave the shortcuts be

            foreach (var folder in Folders().Where(Directory.Exists))
            {
                IEnumerable<string> links;
                // Materialized inside the try, because a folder that can't be read throws while
                // being enumerated, not when EnumerateFiles is called.
                try { links = Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories).ToList(); }
                catch { continue; }

                foreach (var link in links)
                {
                    try
                    {
                        // Both sides go through GetFullPath, so differences in form still match. A
                        // link with an empty or odd target throws here and is skipped.
                        if (string.Equals(Path.GetFullPath((string)shell.CreateShortcut(link).TargetPath), Path.GetFullPath(target),
                                          StringComparison.OrdinalIgnoreCase))
                            hits.Add(link);
                    }
                    catch
                    {
                        // a link we can't read is no loss
                    }
                }
            }
            return hits;
        }

        public static void Retarget(List<string> links, string target)
        {
            dynamic? shell = Shell();
            if (shell == null) return;

            foreach (var link in links)
            {
                try
                {
                    dynamic shortcut = shell.CreateShortcut(link);
                    shortcut.TargetPath = target;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(target);
                    shortcut.IconLocation = target + ",0"; // take the new exe's icon
                    shortcut.Save();
                }
                catch
                {
                    // a link we can't rewrite stays as it was; not fatal
                }
            }
        }

        /// <summary>
        /// Set the given icon on those shortcuts, leaving the target path and the rest alone.
        /// Skips anything already carrying it.
        /// </summary>
        public static void Restyle(IEnumerable<string> links, string icon)
        {
            dynamic? shell = Shell();
            if (shell == null) return;

            // ",0" selects the first icon in the file.
            var location = icon + ",0";
            foreach (var link in links)
            {
                try
                {
                    dynamic shortcut = shell.CreateShortcut(link);
                    if (string.Equals((string)shortcut.IconLocation, location, StringComparison.OrdinalIgnoreCase))
                        continue; // saves a write on every run
                    shortcut.IconLocation = location;
                    shortcut.Save();
                }
                catch
                {
                    // not fatal
                }
            }
        }

        private static dynamic? Shell()
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            // Null when WScript.Shell isn't registered. Callers treat that as "leave shortcuts
            // alone".
            return type == null ? null : Activator.CreateInstance(type);
        }
    }
}
