/*
 * Drives the community section of the main window from end to end: the post list, paging, the
 * request category filter, opening a post and liking it. The expected like count is the post's
 * stored Likes plus the number of users in LikedBy. Liking needs a signed-in session, so the test
 * signs in only after the post is open, and the finally block always signs out and closes the
 * window.
 */
using Avalonia.Headless.XUnit;
using GalmeZo.Views;
using Xunit;

namespace GalmeZo.Tests;

public class CommunityTests
{
    [AvaloniaFact]
    public async Task Community_nav_lists_posts_filters_pages_opens_a_post_and_likes_it()
    {
        TestSite.Use();
        var post = TestSite.State.Data.Posts.First(p => p.Did == "2");
        var likes = post.Likes + post.LikedBy.Count;
        var window = new MainWindow();
        window.Show();
        await window.StartAsync();
        await Drive.Click(window, "社区");
        // The first page holds the discussion post but not the announcement, which appears only on
        // the next page; this pins the page size of the fixture posts.
        await Drive.Until(() => Probe.Shows(window, "大家最近在追什么剧？"));
        Assert.False(Probe.Shows(window, "【公告】每日签到领 BT 币"));
        await Drive.Click(window, "下一页");
        await Drive.Until(() => Probe.Shows(window, "【公告】每日签到领 BT 币"));
        Assert.False(Probe.Shows(window, "大家最近在追什么剧？"));
        await Drive.Click(window, "求片");
        await Drive.Until(() => Probe.Shows(window, post.Title));
        Assert.False(Probe.Shows(window, "【公告】每日签到领 BT 币"));
        Assert.False(Probe.Shows(window, "大家最近在追什么剧？"));
        await Drive.Click(window, post.Title);
        await Drive.Until(() => Probe.Shows(window, "片名想不起来了"));
        await TestSite.LoginAsync();
        try
        {
            // The like button's label carries the current count; after one like it switches to the
            // liked label with the count raised by one.
            await Drive.Click(window, "赞 " + likes);
            await Drive.Until(() => Probe.Shows(window, $"已赞 {likes + 1}"));
        }
        finally { TestSite.Use(); window.Close(); }
    }
}
