/*
 * Shows the game's output in a text box and lets the user copy, export, open or clear it. Batches
 * from Ws.GameOutput are appended while the page is visible. While it is hidden they only mark the
 * view stale, and the text is rebuilt from Ws.OutputLines when the page shows again. Copy reads
 * and redacts the session log on a worker thread, and is disabled while the game runs. Export
 * copies the unredacted session log to a chosen file, or saves the text box contents when no log
 * file exists.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using BloodborneLauncher.Core;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace BloodborneLauncher.Views;

using static Core.Localization;

public sealed class OutputPage : LauncherPage
{
    private readonly System.Windows.Controls.TextBox _output;
    private readonly ToggleSwitch _follow;
    private readonly Wpf.Ui.Controls.Button _copy;
    /// <summary>
    /// Counts the lines in the text box since the last rebuild or clear, and is checked against the
    /// 5500-line limit.
    /// </summary>
    private int _lines;
    /// <summary>
    /// Set when output arrives while the page is hidden, so that the next show rebuilds the text
    /// from Ws.OutputLines.
    /// </summary>
    private bool _stale;

    public OutputPage() : base(T("Game output"),
        T("What run.py and the game print. Copy or export it when reporting a problem."))
    {
        var bar = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 18, 0, 8) };
        bar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        bar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = System.Windows.GridLength.Auto
        });

        _follow = new ToggleSwitch { IsChecked = true, Content = T("Follow new output"), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        bar.Children.Add(_follow);

        _copy = SmallButton(T("Copy"), SymbolRegular.Copy20, (_, _) => Copy());
        _copy.IsEnabled = !Ws.Game.Running;
        // Keeps Copy in step with the game: it is enabled only while the game is not running.
        Ws.GameStateChanged += () => _copy.IsEnabled = !Ws.Game.Running;

        var buttons = Row(_copy,
            SmallButton(T("Export…"), SymbolRegular.Save20, (_, _) => Export()),
            SmallButton(T("Open"), SymbolRegular.FolderOpen20, (_, _) => OpenLogs()),
            SmallButton(T("Clear"), SymbolRegular.Dismiss20, (_, _) => Ws.ClearOutput()));
        System.Windows.Controls.Grid.SetColumn(buttons, 1);
        bar.Children.Add(buttons);
        Body.Children.Add(bar);

        SettingToggle(SymbolRegular.WindowConsole20, T("Show this page when the game starts"), null, "switch_to_output");

        _output = new System.Windows.Controls.TextBox { Height = 520, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        _output.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "CodeBox");
        Body.Children.Add(_output);

        Ws.GameOutput += batch =>
        {
            // A hidden page skips the append, so the text is rebuilt later from Ws.OutputLines
            // rather than appended batch by batch.
            if (!IsVisible) { _stale = true; return; }
            _lines += batch.Count;
            // For example, with 5400 lines shown, a batch of 200 makes 5600, which is over 5500.
            // The whole text is then replaced from Ws.OutputLines and the count is reset, instead
            // of growing the box.
            if (_lines > 5500) { Rebuild(); return; }
            _output.AppendText(string.Join("\n", batch) + "\n");
            if (_follow.IsChecked == true) _output.ScrollToEnd();
        };
        // Resetting the count lets the 5500-line threshold start over after a clear.
        Ws.OutputCleared += () => { _output.Clear(); _lines = 0; };
        IsVisibleChanged += (_, _) => { if (IsVisible && _stale) Rebuild(); };
        Rebuild();
    }

    private void Rebuild()
    {
        // The trailing newline matches the append format, so the next batch starts on its own
        // line. An empty list gives empty text instead of a lone newline.
        _output.Text = Ws.OutputLines.Count > 0 ? string.Join("\n", Ws.OutputLines) + "\n" : "";
        _lines = Ws.OutputLines.Count;
        _stale = false;
        if (_follow.IsChecked == true) _output.ScrollToEnd();
    }

    public override void OnShown()
    {
        if (_stale)
        {
            Rebuild();
            return;
        }

        // When the view is current, only the scroll position is refreshed.
        if (_follow.IsChecked == true) _output.ScrollToEnd();
    }

    // The log can be long, so it is read and redacted in a task off the UI thread.
    private async void Copy()
    {
        // S is read on the UI thread before the task starts and is passed to the redaction.
        var s = S;
        string text;
        try
        {
            text = await Task.Run(() =>
            {
                if (!File.Exists(GameRunner.SessionLog))
                    return LogCopy.Redact(_output.Dispatcher.Invoke(() => _output.Text), s);
                // The sharing flags let the log be read while another handle still has it open for
                // writing or deletion.
                using var fs = new FileStream(GameRunner.SessionLog, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var r = new StreamReader(fs);
                return LogCopy.Redact(r.ReadToEnd(), s);
            });
        }
        catch (Exception ex) { Ws.Log(T("Could not read the log: ") + ex.Message, LogLevel.Warn); return; }
        // Empty text means there is nothing to copy, so no message is logged.
        if (text.Length == 0) return;
        if (ClipboardText.Set(text))
            Ws.Log(T("Game output copied."), LogLevel.Good);
        else
            Ws.Log(T("Could not copy: another program is using the clipboard. Try again, or use Export."), LogLevel.Warn);
    }

    private void OpenLogs()
    {
        try
        {
            var dir = Path.GetDirectoryName(GameRunner.SessionLog)!;
            // Creating the directory first lets Explorer open it even before any log has been
            // written.
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Ws.Log(T("Could not open the folder: ") + ex.Message, LogLevel.Warn);
        }
    }

    private void Export()
    {
        var dlg = new SaveFileDialog
        {
            Title = T("Export the game output"),
            FileName = $"nightwatch-{System.DateTime.Now:yyyyMMdd_HHmmss}.log",
            Filter = T("Log files|*.log|Text files|*.txt|All files|*.*")
        };
        // A cancelled dialog leaves everything unchanged.
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The dated file, not the buffer. "Copy" keeps its scrub because it goes to
            // a clipboard, which other programs can read; this goes only where a person
            // chose.
            if (File.Exists(GameRunner.SessionLog))
            {
                // The session log is opened with the same sharing flags as in Copy, so the export
                // works while the log is still open elsewhere.
                using var src = new FileStream(GameRunner.SessionLog, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var dst = File.Create(dlg.FileName);
                src.CopyTo(dst);
            }
            else File.WriteAllText(dlg.FileName, _output.Text);

            Ws.Log(T("Game output saved: ") + dlg.FileName, LogLevel.Good);
        }
        catch (Exception ex) { Ws.Log(T("Could not save the output: ") + ex.Message, LogLevel.Bad); }
    }
}
