using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using GalmeZo.Network;
using GalmeZo.Store;
using GalmeZo.Views;
using Site;
using Xunit;

namespace GalmeZo.Tests;

public class AccountTests
{
    private static SiteState State => TestSite.State;

    /// <summary>What the next start reads: the settings file, through AppSettings' own loader.</summary>
    private static AppSettings Saved() =>
        (AppSettings)typeof(AppSettings).GetMethod("Load", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null)!;

    [AvaloniaFact]
    public async Task Login_window_shows_the_captcha_after_428_signs_in_keeps_the_token_and_logout_clears_it()
    {
        using var opened = new Opened();
        TestSite.Use();
        // Both are cleared so the first wrong password is the one that triggers the captcha, and
        // the later Single() finds exactly the one code drawn since then.
        State.NeedCaptcha.Remove("demo");
        State.LoginCaptchas.Clear();
        var login = new LoginWindow();
        login.Show();
        var image = login.GetLogicalDescendants().OfType<Image>().Single();
        await Drive.Click(login, "登录");
        Assert.True(Probe.Shows(login, "请填写账号和密码"));

        (Drive.Box(login, "账号").Text, Drive.Box(login, "输入密码").Text) = ("demo", "wrong");
        await Drive.Click(login, "登录");
        await Drive.Until(() => image.Source != null, "captcha image");
        Assert.True(Drive.Box(login, "图片中的字符").IsEffectivelyVisible);
        Assert.True(Probe.Shows(login, "账号或密码错误"));
        await Drive.Click(login, "登录");
        Assert.True(Probe.Shows(login, "请输入图片验证码"));

        Drive.Box(login, "输入密码").Text = "demo123";
        // The code comes straight from the server's LoginCaptchas, as a user would read it off the
        // image.
        Drive.Box(login, "图片中的字符").Text = State.LoginCaptchas.Values.Single();
        await Drive.Click(login, "登录");
        await Drive.Until(() => AuthStore.Shared.IsLoggedIn, "signed in");
        Assert.False(login.IsVisible);

        // The next start: the token comes back from the settings file and still opens the account.
        var token = ApiClient.Shared.Token;
        Assert.Equal(token, Saved().Token);
        ApiClient.Shared.Token = null;
        // Building a fresh AuthStore through its non-public constructor stands in for the next
        // start; its constructor is expected to put the saved token back into ApiClient.Shared.
        Activator.CreateInstance(typeof(AuthStore), nonPublic: true);
        Assert.Equal(token, ApiClient.Shared.Token);
        // "10001" is the uid the test expects for the demo account.
        Assert.Equal("10001", (await ApiClient.Shared.MeAsync()).Uid);

        using var keep = Drive.Keep(State.User("demo")!);
        var main = new MainWindow();
        main.Show();
        await Drive.Click(main, "签到领BT币");
        await Drive.Until(() => Probe.Shows(main, "今日已签到"), "bar greyed");
        await Drive.Click(main, "退出");
        Assert.False(AuthStore.Shared.IsLoggedIn);
        Assert.Null(Saved().Token);
        Assert.True(Probe.Shows(main, "登录"));
        // Logged out, the sign entry is offered again and asks for a login.
        await Drive.Click(main, "签到领BT币");
        await Drive.Dialog(main);
    }

    [AvaloniaFact]
    public async Task Daily_sign_in_from_the_user_center_adds_coins_and_the_streak_once_and_the_account_bar_gets_nothing_more()
    {
        using var opened = new Opened();
        await TestSite.LoginAsync();
        var u = State.User("demo")!;
        using var keep = Drive.Keep(u);
        (u.LastSign, u.SignDays) = (SiteState.Day(1), 2);
        var gold = u.Gold;
        var main = new MainWindow();
        main.Show();
        var center = new UserCenterView((_, _) => { }, _ => { });
        Drive.Host(center);
        await center.LoadAsync();
        await Drive.Until(() => Probe.Shows(center, "已连续签到 2 天"), "streak before");

        await Drive.Click(center, "签到领BT币");
        await Drive.Until(() => Probe.Shows(center, "已连续签到 3 天"), "streak after");
        Assert.Equal(gold + 7, u.Gold);
        Assert.Contains($"BT币 {gold + 7}", Probe.Texts(center));
        Assert.False(Drive.Button(center, "今日已签到").IsEnabled);
        Assert.Equal($"{gold + 7}", Drive.After(main, "BT币 "));

        // The account bar, built before (its sign status not loaded), still offers the sign-in; the
        // server gives nothing twice a day.
        await Drive.Click(main, "签到领BT币");
        await Drive.Until(() => Probe.Shows(main, "今天已经签过了"), "already signed");
        await Drive.Until(() => Probe.Shows(main, "今日已签到"), "bar greyed");
        Assert.Equal(gold + 7, u.Gold);
    }

    [AvaloniaFact]
    public async Task Refresh_signs_out_on_401_and_keeps_the_login_when_the_server_is_unreachable()
    {
        await TestSite.LoginAsync();
        // Nothing answers on port 9 here, so the refresh fails to connect; a network failure must
        // not end the login.
        ApiClient.Shared.BaseUrl = "http://127.0.0.1:9/";
        await AuthStore.Shared.RefreshAsync();
        Assert.True(AuthStore.Shared.IsLoggedIn);

        TestSite.Use();
        await TestSite.LoginAsync();
        // Dropping the token from the server's Tokens makes the next call unauthorized, so the
        // refresh must sign out and clear the saved token.
        State.Tokens.Remove(ApiClient.Shared.Token!);
        await AuthStore.Shared.RefreshAsync();
        Assert.False(AuthStore.Shared.IsLoggedIn);
        Assert.Null(AuthStore.Shared.User);
        Assert.Null(Saved().Token);
    }

    [AvaloniaFact]
    public async Task Account_bar_tags_members_gold_lapsed_members_grey_and_others_not_at_all()
    {
        using var opened = new Opened();
        await TestSite.LoginAsync();
        var u = State.User("demo")!;
        using var keep = Drive.Keep(u);
        var main = new MainWindow();
        main.Show();
        // VipExpired of a day ahead, a day past and 0 (never a member) must give the member tag,
        // the lapsed tag and no tag at all; FirstOrDefault yields null for the last.
        foreach (var (expiry, tag) in new[] { (SiteState.Now + 86400, "尊享VIP"), (SiteState.Now - 86400, "尊享VIP已过期"), (0L, null) })
        {
            u.VipExpired = expiry;
            await AuthStore.Shared.RefreshAsync();
            Assert.Equal(tag, Probe.Texts(main).FirstOrDefault(t => t.StartsWith("尊享VIP")));
        }
    }
}
