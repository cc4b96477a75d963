/*
 * Tests of the settings page and the desktop features around it: choosing and resetting the
 * torrent folder, clearing the disk and image caches, checking for updates, the Linux desktop
 * integration and switching the language. The views are hosted in a window through Drive.Host, and
 * a file pick is answered in advance with Picks.On, so no real dialog opens. Opened is read for
 * the windows the test causes to open, such as the update window and the rebuilt main window.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform;
using GalmeZo.Network;
using GalmeZo.Store;
using GalmeZo.Views;
using Xunit;

namespace GalmeZo.Tests;

public class SettingsTests
{
    /// <summary>
    /// True when some shown text looks like a size, such as "0 B" or "1.5 MB" (digits and dots, a
    /// space, an optional K, M or G, then B), and also passes the given check.
    /// </summary>
    private static bool Sized(ILogical view, Func<string, bool> size) =>
        Probe.Texts(view).Any(t => Regex.IsMatch(t, @"^[\d.]+ [KMG]?B$") && size(t));

    [AvaloniaFact]
    public async Task Settings_choose_and_reset_the_torrent_folder_clear_the_caches_and_check_for_updates()
    {
        using var opened = new Opened();
        TestSite.Use();
        (AppSettings.Shared.TorrentDirectory, AppSettings.Shared.AskEverySave) = (null, true);
        // A nav request fills the disk cache and loading an image fills the image cache, so the
        // page shows a non-zero size and clearing has something to remove.
        await ApiClient.Shared.NavAsync();
        _ = new AsyncImage { Url = TestSite.Url + "img/30001.png" };
        await Drive.Until(() => AsyncImage.CacheSizeInBytes() > 0, "image cached");
        var view = new SettingsView();
        var host = Drive.Host(view);
        await Drive.Until(() => Sized(view, t => t != "0 B"), "cache size");
        // With no folder chosen the default folder is shown with a default marker, and the reset
        // button stays hidden.
        Assert.True(Probe.Shows(view, AppSettings.Shared.DefaultTorrentDirectory + "（默认）"));
        Assert.False(Drive.Button(view, "恢复默认").IsVisible);

        var folder = Directory.CreateDirectory(Path.Combine(TestApp.Root, "torrents")).FullName;
        Picks.On(host, folder);
        await Drive.Click(view, "选择…");
        await Drive.Until(() => AppSettings.Shared.TorrentDirectory == folder, "folder chosen");
        // Choosing a folder turns off asking on every save, since there is now a place to save to.
        Assert.False(AppSettings.Shared.AskEverySave);
        Assert.Contains(folder, Probe.Texts(view));
        var ask = view.GetLogicalDescendants().OfType<CheckBox>().Single();
        Assert.True(ask.IsEnabled);
        await Drive.Click(view, "恢复默认");
        Assert.Null(AppSettings.Shared.TorrentDirectory);
        // Reset clears the folder and turns asking back on, with the checkbox checked and disabled
        // so it cannot be turned off without a folder.
        Assert.True(AppSettings.Shared.AskEverySave && ask.IsChecked == true && !ask.IsEnabled);

        await Drive.Click(view, "清除缓存");
        await Drive.Until(() => Sized(view, t => t == "0 B"), "cache cleared");
        Assert.True(Probe.Shows(view, "已清除 "));
        // Both the disk cache and the image cache must be empty afterwards, not only the shown
        // size.
        Assert.Equal(0, DiskCache.Shared.SizeInBytes() + AsyncImage.CacheSizeInBytes());

        await Drive.Click(view, "检查更新");
        // The site's update data names a newer version, so the check reports it and opens the
        // update window.
        await Drive.Until(() => Probe.Shows(view, "发现新版本 " + TestSite.State.Data.Update.Version), "update found");
        await Drive.Until(() => opened.All.OfType<UpdateWindow>().Any(), "update window");
    }

    [AvaloniaFact]
    public void Desktop_integration_writes_the_icon_and_a_menu_entry_running_the_AppImage_only_when_it_exists()
    {
        var dir = Path.Combine(TestApp.Root, "xdg data");
        // The AppImage path contains a space, which the menu entry's Exec line must quote.
        var appimage = Path.Combine(TestApp.Root, "Galme Zo.AppImage");
        var saved = (Environment.GetEnvironmentVariable("APPIMAGE"), Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        Environment.SetEnvironmentVariable("APPIMAGE", appimage);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        try
        {
            LinuxDesktopIntegration.Ensure();
            // While the AppImage file does not exist, Ensure writes nothing, not even the data
            // folder.
            Assert.False(Directory.Exists(dir));

            Directory.CreateDirectory(TestApp.Root);
            File.WriteAllText(appimage, "");
            LinuxDesktopIntegration.Ensure();
            var icon = Path.Combine(dir, "icons", "hicolor", "256x256", "apps", "ixnetia.png");
            using var asset = new MemoryStream();
            AssetLoader.Open(new Uri("avares://GalmeZo/Assets/icon-256.png")).CopyTo(asset);
            // The written icon must be the app's bundled 256-pixel icon, byte for byte.
            Assert.Equal(asset.ToArray(), File.ReadAllBytes(icon));
            var entry = File.ReadAllLines(Path.Combine(dir, "applications", "ixnetia.desktop"));
            // The entry runs the quoted AppImage path with %U, and points at the icon by its full
            // path.
            Assert.Contains($"Exec=\"{appimage}\" %U", entry);
            Assert.Contains("Icon=" + icon, entry);
        }
        finally
        {
            // Both variables are restored because other tests and the app read them.
            Environment.SetEnvironmentVariable("APPIMAGE", saved.Item1);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved.Item2);
        }
    }

    [AvaloniaFact]
    public async Task Switching_to_English_from_the_language_menu_rebuilds_the_window_and_the_api_answers_in_English()
    {
        using var opened = new Opened();
        TestSite.Use();
        L10n.Set("zh-Hans");
        try
        {
            var old = new MainWindow();
            old.Show();
            // The language menu is the context menu of the border whose tooltip reads language.
            var menu = old.GetLogicalDescendants().OfType<Border>().Single(b => ToolTip.GetTip(b) as string == "语言").ContextMenu!;
            menu.Items.OfType<MenuItem>().Single(m => (m.Header as string)!.EndsWith("English"))
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Choosing a language opens a new main window and hides the old one, so the test reads
            // the last main window opened.
            var now = opened.All.OfType<MainWindow>().Last();
            Assert.NotSame(old, now);
            Assert.False(old.IsVisible);
            await Drive.Until(() => Probe.Texts(now).Contains("Home"), "English sidebar");
            Assert.Equal("Title/cast/director/region/rating, combine freely…", now.GetLogicalDescendants().OfType<TextBox>().First().Watermark);
            Assert.True(Probe.Shows(now, "Sign in") && Probe.Shows(now, "Check in for BT coins"));
            // A text built with a value: the home block of the newest year.
            await Drive.Until(() => Probe.Texts(now).Any(t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^Latest of \d{4}$")), "built text");
            // The longest key that matches wins, and each value keeps its place.
            Assert.Equal("Episode 3 · at 01:00 / 40:00 (3%)", L10nFns.L("第 3 集 · 看到 01:00 / 40:00（3%）"));
            // API errors now come back in English as well.
            var e = await Assert.ThrowsAsync<ApiException>(() => ApiClient.Shared.MeAsync());
            Assert.Equal("Please sign in first", e.Message);
        }
        finally { L10n.Set("zh-Hans"); }
    }
}
