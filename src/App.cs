using System.Reflection;
using System.Windows;

namespace DiskReport;

/// <summary>Entry point: loads the settings and language, the signature table, then the main window.</summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main()
    {
        var settings = AppSettings.Load();
        Loc.SetLang(settings.Lang);
        SignatureStore.EnsureBootstrapped();
        // The Application exists before MainWindow, whose tree and totals use its dispatcher.
        var app = new App();
        app.Run(new MainWindow(settings));
    }
}

public static class AppInfo
{
    public const string SiteUrl = "https://www.vendor.example";
    public static string VersionText => typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "";
}
