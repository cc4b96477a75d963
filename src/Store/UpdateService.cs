using System.Diagnostics;
using System.Net.Http;
using GalmeZo.Models;
using GalmeZo.Network;

namespace GalmeZo.Store;

public sealed record DownloadProgress(double Ratio, long Received, long Total, double BytesPerSecond);

/// <summary>检查、下载并安装新版本。版本号取自程序集版本（csproj 的 Version，第四段是 build）。</summary>
public sealed class UpdateService
{
    public static UpdateService Shared { get; } = new();

    private static readonly Version AssemblyVersion = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);
    public static string CurrentVersion => $"{AssemblyVersion.Major}.{AssemblyVersion.Minor}.{AssemblyVersion.Build}";
    public static int CurrentBuild => AssemblyVersion.Revision;

    private readonly HttpClient _http = new();

    /// <summary>null 表示已是最新；失败时抛出。</summary>
    public async Task<UpdateInfo?> CheckStrictAsync()
    {
        var info = await ApiClient.Shared.CheckUpdateAsync(CurrentBuild);
        return info is { HasUpdate: true } && info.Build > CurrentBuild ? info : null;
    }

    /// <summary>同 CheckStrictAsync，但任何失败都当作没有更新。</summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        try { return await CheckStrictAsync(); }
        catch (Exception e)
        {
            Console.Error.WriteLine("[Ixnetia] 检查更新失败: " + e.Message);
            return null;
        }
    }

    /// <summary>下载到临时目录，返回文件路径。进度回调最多每 0.1 秒一次，可能不在 UI 线程。</summary>
    public async Task<string> DownloadAsync(UpdateInfo info, Action<DownloadProgress> progress)
    {
        var dir = Path.Combine(Path.GetTempPath(), "IxneTia-update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, Path.GetFileName(new Uri(info.Url).LocalPath));

        using var response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? info.Size;
        long received = 0;
        var clock = Stopwatch.StartNew();
        var last = TimeSpan.Zero;
        void Report() => progress(new DownloadProgress(total > 0 ? (double)received / total : 0, received, total,
            received / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));

        await using (var src = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        await using (var dst = File.Create(path))
        {
            var buffer = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
                received += n;
                if (clock.Elapsed - last < TimeSpan.FromMilliseconds(100)) continue;
                last = clock.Elapsed;
                Report();
            }
        }
        Report();

        if (info.Size > 0 && received != info.Size)
            throw new InvalidDataException(L10nFns.L("下载的文件大小不对，请重试"));
        return path;
    }

    /// <summary>Linux（AppImage）替换自身后重开；Windows 以管理员身份运行安装包。两者都退出当前进程。</summary>
    public void InstallAndRestart(string path)
    {
        var appimage = Environment.GetEnvironmentVariable("APPIMAGE");
        if (OperatingSystem.IsLinux() && !string.IsNullOrEmpty(appimage))
        {
            // 先复制到同目录的临时文件再改名，运行中的 AppImage 不会被写坏
            var tmp = appimage + ".new";
            File.Copy(path, tmp, true);
            File.SetUnixFileMode(tmp, File.GetUnixFileMode(tmp) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            File.Move(tmp, appimage, true);
            Process.Start(appimage);
            Environment.Exit(0);
        }
        if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
            Environment.Exit(0);
        }
        throw new InvalidOperationException(L10nFns.L("当前不是以 AppImage 运行，无法自动安装，请手动下载安装包"));
    }
}
