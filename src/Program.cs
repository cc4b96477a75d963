/*
 * Starts the Avalonia desktop app with platform detection, the Inter font and trace logging, and
 * offers an optional screenshot mode. When IXNETIA_SHOT names a path, a one-shot dispatcher timer
 * renders the window to a PNG after a delay and then ends the process.
 */
using Avalonia;
using Avalonia.Controls;

namespace GalmeZo;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// 环境变量 IXNETIA_SHOT=路径 时：启动 N 秒后把窗口画成 PNG 截图，然后退出。
    /// 验证 UI 用，正常运行不会触发。
    /// </summary>
    public static void CaptureIfRequested(Window window)
    {
        var path = Environment.GetEnvironmentVariable("IXNETIA_SHOT");
        if (string.IsNullOrEmpty(path)) return;

        // A missing or unparseable IXNETIA_SHOT_DELAY falls back to 8 seconds; invariant culture
        // means "2.5" is two and a half seconds under any locale.
        var delay = double.TryParse(Environment.GetEnvironmentVariable("IXNETIA_SHOT_DELAY"),
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 8.0;

        Avalonia.Threading.DispatcherTimer.RunOnce(() =>
        {
            try
            {
                // Ceiling rounds fractional sizes up, e.g. a width of 800.4 becomes 801, so the
                // PNG is 1602 pixels wide.
                var w = (int)Math.Ceiling(window.Bounds.Width);
                var h = (int)Math.Ceiling(window.Bounds.Height);
                if (w <= 0 || h <= 0)
                {
                    Console.Error.WriteLine("窗口还没有尺寸，没法截图");
                    Environment.Exit(1);
                }
                // 按 2 倍像素渲染，截出来才够清晰
                using var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                    new Avalonia.PixelSize(w * 2, h * 2), new Avalonia.Vector(192, 192));
                rtb.Render(window);
                rtb.Save(path);
                Console.WriteLine($"已保存 {path}  {w * 2}x{h * 2}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("截图失败: " + ex);
                Environment.Exit(1);
            }
            // Reached only after a successful save, since both failure paths exit with code 1
            // first.
            Environment.Exit(0);
        }, TimeSpan.FromSeconds(delay));
    }
}
