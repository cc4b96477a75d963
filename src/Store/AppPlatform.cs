using Avalonia.Controls;
using Avalonia.Platform;

namespace GalmeZo.Store;

public static class AppPlatform
{
    public static string Name =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    /// <summary>Linux 按 XDG 规范（$XDG_CACHE_HOME 或 ~/.cache），其他系统用 LocalApplicationData。</summary>
    public static string CacheRoot
    {
        get
        {
            if (!OperatingSystem.IsLinux())
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            return string.IsNullOrEmpty(xdg)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache")
                : xdg;
        }
    }

    public static void ApplyWindowIcon(Window w) =>
        w.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GalmeZo/Assets/icon-256.png")));
}
