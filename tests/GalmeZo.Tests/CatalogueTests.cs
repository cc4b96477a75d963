/*
 * Headless UI tests of the catalogue. Each test starts the main window against the test site,
 * drives it by clicking texts and typing, and compares what the window shows with lists computed
 * from the site's own data in S. The expected poster order is always the site titles sorted by
 * Days ascending, then by Hot descending, so changing that ordering on either side breaks several
 * tests at once. Tests that call TestSite.Use run signed out, and those that await
 * TestSite.LoginAsync run signed in.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using GalmeZo.Network;
using GalmeZo.Views;
using Site;
using Xunit;
using static GalmeZo.Tests.Drive;

namespace GalmeZo.Tests;

public class CatalogueTests
{
    /// <summary>
    /// Expected values are read from the same state the site answers from, so the tests keep
    /// working when the fixture data changes.
    /// </summary>
    static SiteState S => TestSite.State;

    [AvaloniaFact]
    public async Task Start_shows_home_then_the_stand_in_nav_and_the_hot_list_and_poster_blocks()
    {
        TestSite.Use();
        var w = await StartAsync();
        var nav = S.Data.Nav.Select(n => n.Name).ToList();
        // Take keeps only the first nav.Count + 1 matching texts, so a nav label repeated later on
        // the page does not break the ordered comparison, and the home label must come before
        // every nav item.
        Assert.Equal(["首页", .. nav], Probe.Texts(w).Where(t => t == "首页" || nav.Contains(t)).Take(nav.Count + 1));
        var hottest = S.Data.Titles.MaxBy(t => t.Hot)!.Title;
        Assert.True(Probe.Shows(w, "今日热榜") && Probe.Shows(w, hottest) && Probe.Shows(w, "最近更新"));
        // The newest title, with ties broken by the higher Hot, must be among the posters of the
        // latest-updates block.
        Assert.Contains(S.Data.Titles.OrderBy(t => t.Days).ThenByDescending(t => t.Hot).First().Title, Posters(w));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Browse_chips_filter_the_grid_top250_pages_its_ranks_and_ranking_counts_downloads()
    {
        await TestSite.LoginAsync();
        var w = await StartAsync();
        await Click(w, "电影");
        await Text(w, "科幻");                                   // tag chips of api/tags?pid=1
        await Text(w, S.Data.FilterOptions.Country[1].Label);    // area chips of api/filter_options
        // Wait for the full, unfiltered movie grid before clicking a chip, so that the filtered
        // comparison below cannot match a page that is still loading.
        await Until(() => Posters(w).Count == S.Data.Titles.Count(t => t.Column == "电影"));
        await Click(w, "科幻");
        var scifi = S.Data.Titles.Where(t => t.Column == "电影" && t.Tags.Contains("科幻")).OrderBy(t => t.Days).ThenByDescending(t => t.Hot).Select(t => t.Title);
        await Until(() => Posters(w).SequenceEqual(scifi));

        await Click(w, "Top250");
        var ranked = S.Data.Titles.OrderByDescending(t => t.ScoreValue).Select(t => t.Title).ToList();
        // The ranking pages 24 titles at a time, so the first page holds ranks 1 to 24 and the
        // next page holds the rest, whose first card shows rank 25.
        await Until(() => Posters(w).SequenceEqual(ranked.Take(24)));
        await Click(w, "下一页");
        await Until(() => Posters(w).SequenceEqual(ranked.Skip(24)));
        Assert.Contains("25", Probe.Texts(All<PosterCard>(w)[0]));

        // Fetching a resource of this title counts one download for today, which the download
        // ranking then shows as that day's count followed by ℃.
        await ApiClient.Shared.ResAsync("30002", 1);
        await Click(w, "下载榜");
        var row = (await Text(w, "雾港往事")).FindLogicalAncestorOfType<RankRow>()!;
        Assert.Contains(S.Downloads[(SiteState.Day(0), "30002")] + "℃", Probe.Texts(row));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Search_box_suggests_with_highlight_arrows_and_Enter_open_the_detail_and_the_search_page_shows_badges()
    {
        TestSite.Use();
        var w = await StartAsync();
        var box = All<TextBox>(w)[0];
        box.Focus();
        w.KeyTextInput("星");
        var hits = await ApiClient.Shared.SuggestAsync("星");
        // Typing the character waits until at least two suggestions show it in semibold, which
        // marks it as the matched part.
        await Until(() => All<TextBlock>(w).Count(t => t.Text == "星" && t.FontWeight == FontWeight.SemiBold) >= 2);
        Key(w, Avalonia.Input.Key.Down);
        Key(w, Avalonia.Input.Key.Down);
        // Two Down presses select the second suggestion, so Enter must open the detail page of
        // hits[1], not hits[0].
        Key(w, Avalonia.Input.Key.Enter);
        await Until(() => Page<DetailView>(w) is { } d && Probe.Texts(d)[0] == S.Title(hits[1].Did)!.Title);

        await Click(w, "搜索");
        await Until(() => Posters(w).Count == hits.Count);
        var first = S.Title(hits[0].Did)!;
        // The search result cards show the torrent count of each title after the resource-count
        // label.
        Assert.Contains("资源数量:" + first.Torrents.Count, Probe.Texts(All<PosterCard>(w)[0]));
        w.Close();
    }

    [AvaloniaFact]
    public async Task View_hook_opens_the_page_it_names_at_start()
    {
        TestSite.Use();
        // The environment variable names a page to open at start, as kind:argument; here it is a
        // search for the given term, and exactly one title must match it.
        var w = await StartAsync("IXNETIA_VIEW", "search:雾港");
        Assert.NotNull(Page<SearchView>(w));
        Assert.Equal(["雾港往事"], Posters(w));
        await Text(w, "电影");                                     // the nav loads beside it
        w.Close();
    }
}
