/*
 * Tests of the title detail page: info values that open filtered lists, torrent sorting and the
 * resolution chip, copying a magnet behind a sign-in dialog, cloud-drive links and share
 * submissions, and the download page with its saved torrent file and the members-only gate. Each
 * test opens a detail page with DetailAsync and asserts against the same site data, so indexes
 * such as Torrents[1] and the expected sort orders depend on the fixture titles.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using GalmeZo.Network;
using GalmeZo.Store;
using GalmeZo.Views;
using Site;
using Xunit;
using static GalmeZo.Tests.Drive;

namespace GalmeZo.Tests;

public class DetailTests
{
    static SiteState S => TestSite.State;

    [AvaloniaFact]
    public async Task Info_value_opens_its_filtered_list_and_torrents_take_the_three_sorts_and_a_resolution_chip()
    {
        TestSite.Use();
        var (w, d) = await DetailAsync("30013");
        await Click(d, "顾远");
        // Clicking a cast name opens a filtered list of every title with that person among its
        // stars, in the usual newest-then-hottest order.
        await Until(() => Page<FilterResultView>(w) != null && Posters(w).SequenceEqual(S.Data.Titles.Where(t => t.Stars.Contains("顾远"))
            .OrderBy(t => t.Days).ThenByDescending(t => t.Hot).Select(t => t.Title)));
        Assert.True(Probe.Shows(w, "主演的影片"));
        await Click(w, "‹ 返回");

        var n = S.Title("30013")!.Torrents.Select(t => t.Name).ToArray();
        // Each pair clicks a sort label and expects the torrent names in the given index order; a
        // second click on the same label gives the other order, so the pairs must stay in this
        // sequence.
        foreach (var (sort, order) in new[] { ("集数倒序", new[] { 1, 0, 2, 3 }), ("集数倒序", [0, 1, 2, 3]),
            ("按大小排序", [0, 1, 2, 3]), ("按大小排序", [3, 2, 0, 1]), ("按日期排序", [1, 2, 3, 0]) })
        {
            await Click(d, sort);
            Assert.Equal(order.Select(i => n[i]), Torrents(d));
        }
        Click(All<TextBlock>(d).Last(t => t.Text == "1080P"));   // the chip, not a cloud-drive card's quality
        Assert.Equal("1080", AppSettings.Shared.TorrentRes);
        // After choosing 1080P only the torrents bucketed as 1080 remain, here the indexes 1 then
        // 0, and the choice is kept in AppSettings for the next title.
        Assert.Equal([n[1], n[0]], Torrents(d));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Copy_magnet_asks_for_a_login_first_and_then_puts_the_magnet_on_the_clipboard()
    {
        TestSite.Use();
        var (w, d) = await DetailAsync("30002");
        var copy = All<Button>(d).First(b => b.Content is TextBlock { Text: "复制磁力" });
        Click(copy);
        (await Dialog(w)).Close();                       // refused: the button stays as it was
        // The short delay lets any late handler run before checking that nothing was signed in and
        // the button is unchanged.
        await Task.Delay(100);
        Assert.False(AuthStore.Shared.IsLoggedIn);
        Assert.True(copy.IsEnabled && Probe.Texts(copy)[0] == "复制磁力");

        Click(copy);
        await SignInThroughDialog(w);
        await Text(d, "复制成功");
        // The clipboard must hold exactly the magnet the API returns for resource index 0 of this
        // title.
        Assert.Equal((await ApiClient.Shared.ResAsync("30002", 0)).Magnet, await w.Clipboard!.TryGetTextAsync());
        w.Close();
    }

    [AvaloniaFact]
    public async Task Cloud_drive_link_is_fetched_a_share_text_is_submitted_and_the_own_entry_deleted()
    {
        await TestSite.LoginAsync();
        var (w, d) = await DetailAsync("30001");
        var baidu = All<PanCard>(d).First(c => Probe.Shows(c, "百度网盘"));
        await Click(baidu, "获取链接");
        await Text(baidu, "https://pan.baidu.com/s/1xStarWalk2026a");
        await Text(baidu, "提取码 k7m2");

        await Click(d, "我有资源");
        // A fresh random share link on each run keeps the submission from ever duplicating an
        // earlier one, and lets the test check after deletion that this exact URL is gone.
        var url = "https://pan.quark.cn/s/" + Guid.NewGuid().ToString("N")[..12];
        All<TextBox>(d)[0].Text = $"《星河旅人》4K 链接：{url} 提取码：ab12 22 GB";
        await Click(d, "提交");
        await Text(d, "提交成功 1 条，复核通过后所有人可见");
        // The user's own submission shows at once, marked as awaiting review and visible only to
        // its owner.
        var mine = await Until(() => All<PanCard>(d).SingleOrDefault(c => Probe.Shows(c, "待复核，仅你可见")));
        await Click(mine, "删除");
        await Until(() => !All<PanCard>(d).Any(c => Probe.Shows(c, "待复核，仅你可见")));
        // Deleting must remove the entry from the site's data, not only hide the card.
        Assert.DoesNotContain(S.Title("30001")!.Pans, p => p.Url == url);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Download_page_shows_name_and_tree_saves_the_torrent_to_the_chosen_folder_and_gates_a_priced_one()
    {
        await TestSite.LoginAsync();
        var dir = Path.Combine(TestApp.Root, "torrents-" + Guid.NewGuid().ToString("N"));
        (AppSettings.Shared.TorrentDirectory, AppSettings.Shared.AskEverySave) = (dir, false);
        var (w, d) = await DetailAsync("30001");
        var (t, free) = (S.Title("30001")!, S.Title("30001")!.Torrents[1]);
        await Click(d, free.Name);
        var down = await Until(() => Page<DownloadView>(w));
        await Text(down, "资源名称");
        // The name appears twice: as the heading and as the root folder of the file tree.
        Assert.Equal(2, Probe.Texts(down).Count(x => x == free.Name));   // the name, and the tree's folder
        await Click(down, "2 个文件");
        // Expanding the two-file folder must make the subtitle file's entry visible, not just
        // present.
        Assert.True((await Text(down, $"· Subs/{t.Title}.简体中文.srt")).IsEffectivelyVisible);
        await Click(down, "种子下载");
        await Text(down, "已保存");
        // The saved file must match, byte for byte, the torrent the site builds for this title
        // with the test site's announce URL.
        Assert.Equal(Media.TorrentFile(t, free, TestSite.Url + "announce"), File.ReadAllBytes(Path.Combine(dir, free.Name + ".torrent")));

        await Click(w, "‹ 返回");
        await Click(d, t.Torrents[0].Name);
        await Until(() => Page<DownloadView>(w) is { } p && p != down);
        // The first torrent of this title is priced, so its download page shows the members-only
        // gate, whose button leads to the user center.
        await Text(w, "🔒 该资源为尊享会员专享，开通尊享会员后即可下载");
        await Click(w, "开通尊享会员");
        await Until(() => Page<UserCenterView>(w) != null);
        w.Close();
    }
}
