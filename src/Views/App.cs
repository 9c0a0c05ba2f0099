using System.Windows;

namespace BloodborneLauncher.Views;

/// <summary>The application, and the program's start.</summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main(string[] args)
    {
        var app = new App();
        app.Run();
    }
}
