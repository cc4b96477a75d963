using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace GalmeZo;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Views.Palette.Install(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Store.LinuxDesktopIntegration.Ensure();
            // 主题以本机设置为准，可用 IXNETIA_THEME 环境变量覆盖
            var theme = Environment.GetEnvironmentVariable("IXNETIA_THEME")
                        ?? Store.AppSettings.Shared.Theme;
            // Matching is case-sensitive; anything but "light" or "dark" follows the system. An
            // empty IXNETIA_THEME is not null, so it forces Default instead of falling back to
            // the stored setting.
            RequestedThemeVariant = theme switch
            {
                "light" => Avalonia.Styling.ThemeVariant.Light,
                "dark" => Avalonia.Styling.ThemeVariant.Dark,
                _ => Avalonia.Styling.ThemeVariant.Default
            };
            var window = new Views.MainWindow();
            desktop.MainWindow = window;
            window.StartAsync();
            Program.CaptureIfRequested(window);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
