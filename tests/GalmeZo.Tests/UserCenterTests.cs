/*
 * Drives the user center and the nickname view as the signed-in test user: exchanging coins for
 * membership, paging the coin log, resuming a watched title, messages, renaming with a picture
 * code and uploading an avatar. The test sets up the user's balance, membership and messages
 * directly in the site state, then checks both the view and that state. The site's SessionCaptchas
 * holds the picture codes it has issued, which the test reads to answer the check.
 */
using Avalonia.Headless.XUnit;
using GalmeZo.Models;
using GalmeZo.Store;
using GalmeZo.Views;
using Site;
using Xunit;

namespace GalmeZo.Tests;

public class UserCenterTests
{
    private static SiteState State => TestSite.State;

    [AvaloniaFact]
    public async Task User_center_exchanges_vip_pages_the_coin_log_resumes_shows_messages_renames_and_uploads_an_avatar()
    {
        using var opened = new Opened();
        await TestSite.LoginAsync();
        var u = State.User("demo")!;
        using var keep = Drive.Keep(u);
        u.VipExpired = 0;
        // Sets the balance to exactly 100, below the 150-coin price, so the first exchange is
        // refused.
        State.AddGold(u, 100 - u.Gold, "测试", "测试");
        // Sixteen zero-amount entries push the coin log past one page, so the first of them shows
        // only on page 2.
        for (var i = 0; i < 16; i++) State.AddGold(u, 0, "测试", "测试 " + i);
        // All notices unread and all board messages read, so the unread count shown equals the
        // notice count.
        u.Notices.ForEach(n => n.Unread = true);
        u.Board.ForEach(b => b.Unread = false);
        PlayEntry? played = null;
        // The play callback only records the entry, so resuming can be checked without opening a
        // player.
        var center = new UserCenterView((entry, _) => played = entry, _ => { }, UserCenterView.Tab.Vip);
        var host = Drive.Host(center);
        await center.LoadAsync();
        Assert.Contains($"{u.Notices.Count}", Probe.Texts(center));

        await Drive.Click(center, "150 BT币兑换");
        await Drive.Until(() => Probe.Shows(center, "BT币余额不足"), "refused");
        State.AddGold(u, 150, "测试", "测试");
        await Drive.Click(center, "150 BT币兑换");
        await Drive.Until(() => Probe.Texts(center).Contains("尊享会员至 " + Ui.DateText(u.VipExpired)), "member till");
        // Membership must now end between 27 and 32 days from now.
        Assert.InRange(u.VipExpired, SiteState.Now + 27 * 86400, SiteState.Now + 32 * 86400);
        // The balance is back to 100: 100 plus 150 minus the 150-coin price.
        Assert.True(Probe.Shows(center, "兑换成功") && Probe.Texts(center).Contains("BT币 100"));

        await Drive.Click(center, "BT币记录");
        await Drive.Until(() => Probe.Texts(center).Contains("-150"), "coin log");
        Assert.DoesNotContain("测试 0", Probe.Texts(center));
        await Drive.Click(center, "2");
        await Drive.Until(() => Probe.Texts(center).Contains("测试 0"), "page 2");

        await Drive.Click(center, "继续观看");
        await Drive.Until(() => Probe.Shows(center, "继续播放"), "watching");
        await Drive.Click(center, "继续播放");
        Assert.Equal(u.Watching[0].Did, played?.Did);

        await Drive.Click(center, "我的消息");
        await Drive.Until(() => Probe.Shows(center, u.Notices[0].Nickname), "messages");

        // Clearing first makes the one code issued when the rename view opens the code the test
        // must enter.
        State.SessionCaptchas.Clear();
        await Drive.Click(center, "修改昵称");
        await Drive.Until(() => State.SessionCaptchas.Count == 1, "nickname captcha");
        Drive.Box(center, "新昵称").Text = "改名测试";
        Drive.Box(center, "图片验证码").Text = State.SessionCaptchas.Values.Single();
        await Drive.Click(center, "保存");
        await Drive.Until(() => Probe.Texts(center).Contains("改名测试"), "renamed");
        Assert.True(Probe.Shows(center, "昵称已更新"));

        var png = Path.Combine(Directory.CreateDirectory(TestApp.Root).FullName, "avatar.png");
        // These bytes are later expected unchanged on the site, stored with the image/png type.
        await File.WriteAllBytesAsync(png, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        Picks.On(host, png);
        await Drive.Click(center, "修改头像");
        await Drive.Click(center, "选择图片并上传");
        // The upload is done when the site has stored a photo and the signed-in user's photo path
        // ends with it.
        await Drive.Until(() => u.Photo != null && AuthStore.Shared.User!.Photo?.EndsWith(u.Photo) == true, "avatar");
        Assert.True(Probe.Shows(center, "头像已更新"));
        Assert.Equal(await File.ReadAllBytesAsync(png), State.Photos[u.Uid].Bytes);
        Assert.Equal("image/png", State.Photos[u.Uid].Type);
    }

    [AvaloniaFact]
    public async Task Nickname_needs_both_fields_and_a_wrong_code_clears_the_box_for_a_fresh_picture()
    {
        using var opened = new Opened();
        await TestSite.LoginAsync();
        State.SessionCaptchas.Clear();
        var view = new NicknameView(() => { });
        Drive.Host(view);
        await Drive.Until(() => State.SessionCaptchas.Count == 1, "captcha");
        var first = State.SessionCaptchas.Values.Single();
        Drive.Box(view, "新昵称").Text = " ";
        await Drive.Click(view, "保存");
        Assert.True(Probe.Shows(view, "昵称和验证码都要填"));

        Drive.Box(view, "新昵称").Text = "改名测试";
        // Whichever of the two codes differs from the issued one, so the check is sure to fail.
        Drive.Box(view, "图片验证码").Text = first == "0000" ? "0001" : "0000";
        await Drive.Click(view, "保存");
        // A wrong code makes the view fetch a fresh picture, leaving exactly one code outstanding
        // again, and empties the code box.
        await Drive.Until(() => State.SessionCaptchas.Count == 1 && Drive.Box(view, "图片验证码").Text == "", "new captcha");
        Assert.True(Probe.Shows(view, "验证码错误"));
        Assert.NotEqual("改名测试", State.User("demo")!.Nickname);
    }
}
