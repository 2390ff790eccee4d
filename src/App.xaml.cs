using System.Windows;
using Orchestratus.Core.Settings;

namespace Orchestratus;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The theme is chosen before the main window looks up any resource.
        ApplyTheme(ThemeStore.Load());
        base.OnStartup(e);
    }

    /// <summary>Тема по настройке: её словарь встаёт на место прежнего, и DynamicResource подхватывают кисти.</summary>
    public void ApplyTheme(ThemeSetting theme)
    {
        var dark = theme == ThemeSetting.Dark || theme == ThemeSetting.System && ThemeStore.SystemIsDark();
        // The theme's dictionary is the only one App merges.
        Resources.MergedDictionaries.Clear();
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(dark ? "Themes/Dark.xaml" : "Themes/Light.xaml", UriKind.Relative)
        });
    }
}
