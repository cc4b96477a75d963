/*
 * Unit tests of the pure rules behind the detail page and the torrent cards: resolution buckets,
 * size parsing, episode ranking, the new-badge window and HTML segmenting.
 */
using GalmeZo.Models;
using GalmeZo.Views;
using Xunit;

namespace GalmeZo.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("Movie.2160p.HDR", "4k")]
    [InlineData("Movie 1080p 4kids", "1080")]
    [InlineData("Movie.720p", "720")]
    [InlineData("movie.dvdrip", "")]
    public void TorrentRes_buckets_by_resolution(string name, string res) =>
        Assert.Equal(res, DetailView.TorrentRes(name));

    [Fact]
    public void ParseSize_uses_binary_units_and_zero_for_garbage()
    {
        // 1.5 × 1024³ = 1610612736, so GB counts in binary units, and a number that does not parse
        // gives 0, as null does.
        Assert.Equal(1610612736, DetailView.ParseSize("1.5 GB"));
        Assert.Equal(0, DetailView.ParseSize("1.2.3 GB"));
        Assert.Equal(0, DetailView.ParseSize(null));
    }

    [Fact]
    public void ParseEpisode_ranks_full_season_then_range_then_single_episode_then_none()
    {
        // The first item ranks the kind, 2 for a full season, 1 for a range, 0 for a single
        // episode, and the second is the episode count, the range end or the episode, with (0, -1)
        // for none.
        Assert.Equal((2, 20), DetailView.ParseEpisode("剧 全20集"));
        Assert.Equal((1, 12), DetailView.ParseEpisode("剧 第6-12集"));
        Assert.Equal((0, 5), DetailView.ParseEpisode("剧 第5集"));
        Assert.Equal((0, -1), DetailView.ParseEpisode("剧"));
    }

    [Fact]
    public void IsNew_counts_yesterday_and_today_in_utc8()
    {
        // Dates are judged in UTC+8, so the test builds them the same way; the day before
        // yesterday is no longer new.
        var now = DateTime.UtcNow.AddHours(8);
        Assert.True(TorrentCard.IsNew(now.ToString("yyyy/MM/dd")));
        Assert.True(TorrentCard.IsNew(now.AddDays(-1).ToString("yyyy/MM/dd")));
        Assert.False(TorrentCard.IsNew(now.AddDays(-2).ToString("yyyy/MM/dd")));
    }

    [Fact]
    public void Html_segments_keep_order_decode_entities_and_collapse_blank_lines()
    {
        var s = Html.Segments("<p>甲</p><br><br><br>乙&amp;<img src=\"a.png?x=1&amp;y=2\">丙");
        // Three breaks collapse to one blank line, entities are decoded both in text and in the
        // image's src, and the image splits the text into two segments; blank input gives no
        // segments.
        Assert.Equal(new (Html.SegmentKind, string)[]
        {
            (Html.SegmentKind.Text, "甲\n\n乙&"), (Html.SegmentKind.Image, "a.png?x=1&y=2"), (Html.SegmentKind.Text, "丙")
        }, s);
        Assert.Empty(Html.Segments("  "));
    }
}
