/*
 * Loads the saved settings at startup and applies the saved light or dark theme before any window
 * is created.
 */
using System.Windows;

namespace EchoTag;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        var settings = Services.AppSettingsService.Load();
        ThemeService.ApplyApplicationTheme(settings.UseDarkTheme);
        base.OnStartup(e);
    }
}
