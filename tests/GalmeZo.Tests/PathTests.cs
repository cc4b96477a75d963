/*
 * Tests of the edge paths the user flows rely on: starting offline from the disk cache, the cache
 * key and language rules, a revoked token, a saved resolution a title lacks, cloud-drive card
 * errors and a missing torrent. Several tests change shared state, such as the base URL, the
 * language, a cloud-drive entry's status or the site's tokens, and restore it in finally, because
 * all tests run one at a time over one shared client and site.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using GalmeZo.Models;
using GalmeZo.Network;
using GalmeZo.Store;
using GalmeZo.Views;
using Site;
using Xunit;
using static GalmeZo.Tests.Drive;

namespace GalmeZo.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
public class PathTests
{
    static SiteState S => TestSite.State;

    [AvaloniaFact]
    public async Task Start_without_a_server_shows_the_home_cached_by_the_last_start()
    {
        // The first start fills the disk cache with the home page that the offline start below has
        // to fall back on.
        TestSite.Use();
        (await StartAsync()).Close();
        var saved = ApiClient.Shared.BaseUrl;
        // An unreachable base URL makes every request fail, so only cached data can fill the
        // window.
        ApiClient.Shared.BaseUrl = "http://127.0.0.1:9/";
        try
        {
            var w = await StartAsync();
            Assert.True(Probe.Shows(w, "今日热榜"));
            // With a cached home page the load error must not be shown at all.
            Assert.False(Probe.Shows(w, "加载失败："));
            w.Close();
        }
        finally { ApiClient.Shared.BaseUrl = saved; }
    }

    [AvaloniaFact]
    public async Task Disk_cache_key_ignores_query_order_but_not_the_language_and_lang_reaches_the_site()
    {
        TestSite.Use();
        DiskCache.Shared.Clear();
        var (items, _) = await ApiClient.Shared.FilterAsync(new() { ["sort"] = "1", ["column"] = "电影" }, 1);
        Dictionary<string, string> reordered = new() { ["page"] = "1", ["column"] = "电影", ["sort"] = "1" };
        // The same parameters in another order, with the page now given as a parameter, must hit
        // the cache entry written by the FilterAsync call.
        Assert.Equal(items.Select(i => i.Did), (await ApiClient.Shared.CachedAsync<List<Item>>("api/filter", reordered))!.Select(i => i.Did));
        L10n.Set("en");
        try
        {
            // The language is part of the cache key, so the same query in English finds nothing.
            Assert.Null(await ApiClient.Shared.CachedAsync<List<Item>>("api/filter", reordered));
            // The site answers in the current language, which shows the language setting reaches
            // the server.
            Assert.Equal("Please sign in first", (await Assert.ThrowsAsync<ApiException>(() => ApiClient.Shared.MeAsync())).Message);
        }
        finally { L10n.Set("zh-Hans"); }
    }

    [AvaloniaFact]
    public async Task Copy_magnet_with_a_revoked_token_signs_in_again_and_copies()
    {
        await TestSite.LoginAsync();
        var (w, d) = await DetailAsync("30002");
        await Task.Delay(300);                                   // the start's account refresh is done
        // Removing the token on the site revokes it while the client still holds it, so the next
        // call is refused and has to lead to a fresh sign-in.
        S.Tokens.Remove(ApiClient.Shared.Token!);
        await Click(d, "复制磁力");
        await SignInThroughDialog(w);
        await Text(d, "复制成功");
        Assert.StartsWith("magnet:?xt=urn:btih:", await w.Clipboard!.TryGetTextAsync());
        w.Close();
    }

    [AvaloniaFact]
    public async Task Saved_resolution_that_a_title_lacks_shows_all_its_torrents_and_stays_saved()
    {
        TestSite.Use();
        // Opens the title with the resolution 4k saved, for which this title has no torrent; the
        // filter must then show all torrents instead of none.
        var (w, d) = await DetailAsync("30016", "4k");
        Assert.Equal(S.Title("30016")!.Torrents.Select(t => t.Name), Torrents(d));
        Assert.Equal("4k", AppSettings.Shared.TorrentRes);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Cloud_drive_card_errors_show_in_its_note_and_fetch_stays_retryable()
    {
        TestSite.Use();
        var (w, d) = await DetailAsync("30014");
        var card = All<PanCard>(d).Single();
        var report = All<Button>(card).First(b => b.Content is TextBlock { Text: "举报 ▾" });
        ((MenuFlyout)report.Flyout!).Items.OfType<MenuItem>().First().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Text(card, "请先登录");

        var pan = S.Title("30014")!.Pans[0];
        pan.Status = 0;                                          // withdrawn after the page loaded
        try
        {
            await Click(card, "获取链接");
            await Text(card, "链接不存在或已被删除");
            // After the failed fetch the button is enabled again, so the user can retry.
            Assert.True(All<Button>(card).Single(b => b.Content is TextBlock { Text: "获取链接" }).IsEnabled);
        }
        finally { pan.Status = 1; }
        w.Close();
    }

    [AvaloniaFact]
    public async Task Download_page_of_a_missing_torrent_shows_the_error_with_retry_not_the_VIP_gate()
    {
        TestSite.Use();
        // Opens the download page of resource index 99 of a title that has no such torrent.
        var w = await StartAsync("IXNETIA_VIEW", "down:30001,99");
        await Text(w, "种子不存在");
        await Text(w, "重试");
        Assert.False(Probe.Shows(w, "开通尊享会员"));
        w.Close();
    }
}
