/*
 * Starts the main window with an unreachable server and an empty disk cache, and checks that the
 * home item still shows together with the load error. The base URL is restored in finally because
 * the client is shared by every test.
 */
using Avalonia.Headless.XUnit;
using GalmeZo.Network;
using Xunit;

namespace GalmeZo.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Start_without_a_server_shows_home_nav_and_the_load_error()
    {
        var saved = ApiClient.Shared.BaseUrl;
        DiskCache.Shared.Clear();   // a home page cached by an earlier test would hide the error
        ApiClient.Shared.BaseUrl = "http://127.0.0.1:9/";
        try
        {
            var window = await Drive.StartAsync();
            Assert.True(Probe.Shows(window, "首页"));
            Assert.True(Probe.Shows(window, "加载失败："));
            window.Close();
        }
        finally { ApiClient.Shared.BaseUrl = saved; }
    }
}
