using GalmeZo.Store;

namespace GalmeZo.Network;

public sealed class Telemetry
{
    public static Telemetry Shared { get; } = new();

    /// <summary>启动心跳：上报平台和版本，失败只记日志。</summary>
    public async Task HeartbeatAsync()
    {
        try
        {
            await ApiClient.Shared.PostVoidAsync("api/heartbeat", new()
            {
                ["platform"] = AppPlatform.Name,
                ["version"] = UpdateService.CurrentVersion,
                ["build"] = UpdateService.CurrentBuild.ToString(),
            });
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[Ixnetia] 心跳失败: " + e.Message);
        }
    }
}
