/*
 * Tests of the update flow: the check at start that badges the window and opens the update dialog,
 * the download into the temp folder, the settings check for the current build and for a failure,
 * and the download's size and existence checks. The site's update data and the settings base URL
 * are changed within a test and restored in finally.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using GalmeZo.Models;
using GalmeZo.Store;
using GalmeZo.Views;
using Xunit;

namespace GalmeZo.Tests;

public class UpdateTests
{
    [AvaloniaFact]
    public async Task Start_checks_for_updates_badges_opens_the_window_and_downloads_the_package()
    {
        TestSite.Use();
        Environment.SetEnvironmentVariable("APPIMAGE", null);   // install then fails instead of replacing a file and exiting
        var beats = TestSite.State.Heartbeats;
        var window = new MainWindow();
        window.Show();
        await window.StartAsync();
        // The update dialog opens as a window owned by the main window.
        await Drive.Until(() => window.OwnedWindows.Count > 0);
        Assert.True(Probe.Shows(window, "新版本 1.3.0"));
        // The start also sends a heartbeat to the site.
        Assert.True(TestSite.State.Heartbeats > beats);
        var dialog = Assert.IsType<UpdateWindow>(Assert.Single(window.OwnedWindows));
        await Drive.Click(dialog, "立即更新");
        await Drive.Until(() => Probe.Shows(dialog, "AppImage"));
        // The progress bar ends at 1, so progress is a fraction, not a percentage.
        Assert.Equal(1, dialog.GetLogicalDescendants().OfType<ProgressBar>().Single().Value);
        var file = Path.Combine(Path.GetTempPath(), "IxneTia-update", "GalmeZo-1.3.0.AppImage");
        // The package lands in the update subfolder of the temp folder with exactly the size the
        // site reports.
        Assert.Equal(TestSite.State.Data.Update.Size, new FileInfo(file).Length);
        // With no AppImage set the install step fails, so the dialog offers a retry.
        Assert.True(Drive.Button(dialog, "重试").IsEnabled);
        dialog.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Settings_check_says_current_for_the_same_build_and_shows_a_failure()
    {
        TestSite.Use();
        var update = TestSite.State.Data.Update;
        var build = update.Build;
        // Setting the site's build to the running build makes the check report that this is the
        // latest version.
        update.Build = UpdateService.CurrentBuild;
        var window = new Window { Content = new SettingsView() };
        window.Show();
        try
        {
            await Drive.Click(window, "检查更新");
            await Drive.Until(() => Probe.Shows(window, "已经是最新版本"));
            // An unreachable base URL in the settings makes the next check fail; TestSite.Use in
            // finally brings back the working one.
            AppSettings.Shared.BaseUrl = "http://127.0.0.1:9/";
            await Drive.Click(window, "检查更新");
            await Drive.Until(() => Probe.Shows(window, "检查失败："));
        }
        finally { update.Build = build; TestSite.Use(); window.Close(); }
    }

    [Fact]
    public async Task Download_refuses_a_file_of_the_wrong_size_and_a_missing_one()
    {
        var url = TestSite.Url + "download/GalmeZo-" + TestSite.State.Data.Update.Version + ".AppImage";
        // A declared size that differs from the file's real size is refused with
        // InvalidDataException, and a missing file fails with HttpRequestException.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.Shared.DownloadAsync(new UpdateInfo { Url = url, Size = 1 }, _ => { }));
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateService.Shared.DownloadAsync(new UpdateInfo { Url = TestSite.Url + "download/none.AppImage" }, _ => { }));
    }
}
