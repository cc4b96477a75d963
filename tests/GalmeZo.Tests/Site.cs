using GalmeZo.Network;
using GalmeZo.Store;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Site;

namespace GalmeZo.Tests;

/// <summary>
/// The site stand-in, started once in this process on a free 127.0.0.1 port, with the program's
/// settings pointed at it.
/// </summary>
public static class TestSite
{
    private static readonly Lazy<(WebApplication App, string Url)> Server = new(() =>
    {
        var app = SiteServer.Build(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return (app, app.Urls.First().TrimEnd('/') + "/");
    });

    public static string Url => Server.Value.Url;
    public static SiteState State => Server.Value.App.Services.GetRequiredService<SiteState>();

    /// <summary>Points the program at the stand-in and signs out.</summary>
    public static void Use()
    {
        AppSettings.Shared.BaseUrl = Url;
        AppSettings.Shared.SuggestUrl = Url + "suggest";
        if (AuthStore.Shared.IsLoggedIn) AuthStore.Shared.Logout();
    }

    /// <summary>Signs in through the program's own AuthStore.</summary>
    public static async Task LoginAsync(string account = "demo", string password = "demo123")
    {
        Use();
        State.NeedCaptcha.Remove(account);
        await AuthStore.Shared.LoginAsync(account, password, null, null);
    }
}
