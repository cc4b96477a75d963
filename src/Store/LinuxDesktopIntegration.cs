/*
 * On Linux, when the process runs from an existing AppImage file, installs a 256px icon and a
 * .desktop launcher under the XDG data directory so the app shows up in desktop menus. The icon is
 * copied from an embedded asset only when absent, and the launcher is rewritten only when its text
 * differs.
 */
using System.Runtime.CompilerServices;
using Avalonia.Platform;

namespace GalmeZo.Store;

public static class LinuxDesktopIntegration
{
    /// <summary>仅 Linux 下、且是从 AppImage（$APPIMAGE 环境变量）运行时生效。</summary>
    public static void Ensure()
    {
        if (!OperatingSystem.IsLinux()) return;
        var appimage = Environment.GetEnvironmentVariable("APPIMAGE");
        // The AppImage path must exist because it becomes the launcher's Exec target.
        if (string.IsNullOrEmpty(appimage) || !File.Exists(appimage)) return;

        try
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // An unset or empty XDG_DATA_HOME falls back to ~/.local/share.
            if (string.IsNullOrEmpty(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");

            var iconsDir = Path.Combine([dataHome, "icons", "hicolor", "256x256", "apps"]);
            Directory.CreateDirectory(iconsDir);
            var iconPath = Path.Combine(iconsDir, "ixnetia.png");
            // An existing icon is left untouched, so a changed embedded asset never replaces it.
            if (!File.Exists(iconPath))
            {
                using var src = AssetLoader.Open(new Uri("avares://GalmeZo/Assets/icon-256.png"));
                using var dst = File.Create(iconPath);
                src.CopyTo(dst);
            }

            var desktopDir = Path.Combine(dataHome, "applications");
            Directory.CreateDirectory(desktopDir);
            var desktopPath = Path.Combine(desktopDir, "ixnetia.desktop");
            // Exec wraps the AppImage path in quotes, escaping inner double quotes, and %U lets
            // launched URLs pass through.
            var content =
                "[Desktop Entry]\n" +
                "Type=Application\n" +
                L10nFns.L("Name=BiT吧\n") +
                L10nFns.L("Comment=BiT吧客户端：高清电影电视剧在线播放、种子磁力下载\n") +
                "Exec=\"" + appimage.Replace("\"", "\\\"") + "\" %U\n" +
                "Icon=" + iconPath + "\n" +
                "Categories=AudioVideo;Video;Network;\n" +
                "Terminal=false\n" +
                "StartupWMClass=GalmeZo\n";

            // 内容没变就别重写，省掉菜单刷新的异步开销。
            if (!File.Exists(desktopPath) || File.ReadAllText(desktopPath) != content)
                File.WriteAllText(desktopPath, content);
        }
        catch (Exception ex)
        {
            // Any failure is only written to stderr, so the caller keeps running.
            Console.Error.WriteLine("[Ixnetia] 写应用菜单快捷方式失败: " + ex.Message);
        }
    }
}
