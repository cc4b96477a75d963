/*
 * Shows a fixed-width dialog for an available update: a version line, release notes and a button
 * that downloads the package, reports progress, then hands the file to UpdateService to install
 * and restart. Progress reports are posted to the UI thread before they touch any control. For a
 * forced update the dismiss button is hidden, and closing is cancelled until _finished is set just
 * before installing. A failed download enables both buttons again and relabels the primary one for
 * retry.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalmeZo.Models;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>Sparkle 式的更新弹窗：展示更新记录 + 下载进度 + 安装重启。强制更新时没有「稍后再说」，也不能关。</summary>
public sealed class UpdateWindow : Window
{
    private readonly UpdateInfo _info;
    private readonly ProgressBar _progress;
    private readonly TextBlock _status;
    private readonly Button _primary;
    private readonly Control _later;
    /// <summary>
    /// Set to true only right before InstallAndRestart. For a forced update, the Closing handler
    /// lets the window close only once it is set.
    /// </summary>
    private bool _finished;

    public UpdateWindow(UpdateInfo info)
    {
        _info = info;
        AppPlatform.ApplyWindowIcon(this);
        Title = L10nFns.L("发现新版本");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = FontFamily.Parse("Microsoft YaHei UI, PingFang SC, Segoe UI, Inter");
        this.Dyn(BackgroundProperty, "bg");

        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, CornerRadius = new CornerRadius(3), IsVisible = false };
        _progress.Dyn(TemplatedControl.ForegroundProperty, "accent");
        _status = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textDim");

        _primary = Ui.Button(L10nFns.L("立即更新"), () => _ = StartAsync(), primary: true);
        _primary.HorizontalAlignment = HorizontalAlignment.Right;
        // Close is passed directly as the click handler.
        _later = Ui.Button(L10nFns.L("以后再说"), Close);
        _later.HorizontalAlignment = HorizontalAlignment.Right;
        // Hidden for a forced update, so dismissing is not offered.
        _later.IsVisible = !info.Force;

        var notes = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(info.Notes) ? L10nFns.L("本次更新没有提供说明。") : info.Notes,
            FontSize = 13,
            LineHeight = 22,
            TextWrapping = TextWrapping.Wrap,
        }.Dyn(TextBlock.ForegroundProperty, "textDim");

        // 通知里写明「当前版本 → 新版本」和文件大小，让用户一眼知道值不值得下 —— 这是个几十 MB 的下载
        var meta = $"{UpdateService.CurrentVersion} → {info.Version}";
        // Size is in bytes and shown in MB with one decimal, so 52,428,800 bytes reads 50.0 MB. A
        // size of zero or less leaves this segment out.
        if (info.Size > 0) meta += $" · {info.Size / 1024d / 1024d:0.0} MB";
        if (!string.IsNullOrEmpty(info.Published)) meta += $" · {info.Published}";

        var stack = new StackPanel { Spacing = 12, Margin = new Thickness(24) };
        stack.Children.Add(new TextBlock { Text = L10nFns.L("发现新版本 " + info.Version), FontSize = 18, FontWeight = FontWeight.Bold }.Dyn(TextBlock.ForegroundProperty, "text"));
        stack.Children.Add(new TextBlock { Text = meta, FontSize = 12, FontFamily = FontFamily.Parse("Consolas, Menlo, monospace") }.Dyn(TextBlock.ForegroundProperty, "textFaint"));
        stack.Children.Add(new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            MaxHeight = 220,
            Child = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = notes },
        }.Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "borderSoft"));
        stack.Children.Add(_progress);
        stack.Children.Add(_status);
        stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { _later, _primary } });

        Content = stack;

        // Cancels every close attempt, including the title-bar button, while the install hasn't
        // begun.
        if (info.Force)
            Closing += (_, e) => e.Cancel = !_finished;
    }

    private async Task StartAsync()
    {
        // Both buttons are disabled during the download, so neither a second download nor a
        // dismissal can start.
        _primary.IsEnabled = _later.IsEnabled = false;
        _progress.IsVisible = true;
        Status(L10nFns.L("正在下载…"), false);

        try
        {
            // p.Ratio feeds the bar directly, whose range is 0 to 1.
            var path = await UpdateService.Shared.DownloadAsync(_info, p => Dispatcher.UIThread.Post(() =>
            {
                _progress.Value = p.Ratio;
                // When Total is unknown, only the received amount is shown.
                var size = p.Total > 0 ? Bytes(p.Received) + " / " + Bytes(p.Total) : Bytes(p.Received);
                var speed = p.BytesPerSecond > 0 ? "　" + Bytes((long)p.BytesPerSecond) + "/s" : "";
                Status(L10nFns.L("正在下载… ") + size + speed, false);
            }));

            Status(OperatingSystem.IsLinux() ? L10nFns.L("下载完成，马上替换并重新打开。") : L10nFns.L("下载完成，即将退出并安装。安装过程会请求管理员权限，装完会自动重新打开。"), false);
            // A short pause keeps the final message readable before the install starts.
            await Task.Delay(1200);
            _finished = true;
            UpdateService.Shared.InstallAndRestart(path);
        }
        catch (Exception e)
        {
            Status(e.Message, true);
            _progress.IsVisible = false;
            _primary.IsEnabled = _later.IsEnabled = true;
            if (_primary.Content is TextBlock t) t.Text = L10nFns.L("重试");
        }
    }

    /// <summary>
    /// Picks the largest unit the value reaches. For example, 1,572,864 gives 1.5 MB and 1023 gives
    /// 1023 B.
    /// </summary>
    private static string Bytes(long value) =>
        value >= 1024L * 1024 * 1024 ? $"{value / 1024d / 1024d / 1024d:0.00} GB"
        : value >= 1024L * 1024 ? $"{value / 1024d / 1024d:0.0} MB"
        : value >= 1024L ? $"{value / 1024d:0.0} KB"
        : value + " B";

    private void Status(string text, bool error)
    {
        _status.Text = text;
        _status.IsVisible = true;
        // Rebinds the color key on every call, so switching between error and normal status
        // updates the color.
        _status.Dyn(TextBlock.ForegroundProperty, error ? "error" : "textDim");
    }
}
