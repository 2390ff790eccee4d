using System.Windows;
using Orchestratus.Core.Settings;

namespace Orchestratus;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The theme is chosen once, before the main window looks up any resource.
        var theme = ThemeStore.Load();
        var dark = theme == ThemeSetting.Dark || theme == ThemeSetting.System && ThemeStore.SystemIsDark();
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(dark ? "Themes/Dark.xaml" : "Themes/Light.xaml", UriKind.Relative)
        });
        base.OnStartup(e);
    }
}
