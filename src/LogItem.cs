/*
 * Holds one log entry's time, message text and WPF display brush, which defaults to white.
 */
using System.Windows.Media;

namespace BloodborneLauncher;

public class LogItem
{
    public string Time { get; set; } = "";
    public string Message { get; set; } = "";
    public Brush Color { get; set; } = Brushes.White;
}
