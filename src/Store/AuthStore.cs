using GalmeZo.Models;
using GalmeZo.Network;

namespace GalmeZo.Store;

/// <summary>登录态：token 存在 AppSettings 里，重启后仍保持登录。</summary>
public sealed class AuthStore
{
    public static AuthStore Shared { get; } = new();

    public event Action? Changed;
    public User? User { get; private set; }
    public bool IsLoggedIn => !string.IsNullOrEmpty(ApiClient.Shared.Token);

    private AuthStore()
    {
        ApiClient.Shared.Token = AppSettings.Shared.Token;
    }

    /// <summary>需要验证码时 ApiClient 抛 ApiException 428，原样抛给登录窗。</summary>
    public async Task LoginAsync(string account, string password, string? cid, string? captcha)
    {
        var result = await ApiClient.Shared.LoginAsync(account, password, cid, captcha);
        SetToken(result.Token);
        User = result.User;
        Changed?.Invoke();
    }

    /// <summary>
    /// 拉取当前用户。401 视为登录失效并登出；其他错误只记日志，因为启动时是不等待地调用的，
    /// 连不上服务器也不能让调用方出错。
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!IsLoggedIn) return;
        try
        {
            User = await ApiClient.Shared.MeAsync();
            Changed?.Invoke();
        }
        catch (ApiException e) when (e.Code == 401)
        {
            Logout();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[Ixnetia] 刷新用户失败: " + e.Message);
        }
    }

    public void Logout()
    {
        SetToken(null);
        User = null;
        Changed?.Invoke();
    }

    private static void SetToken(string? token)
    {
        ApiClient.Shared.Token = token;
        AppSettings.Shared.Token = token;
        AppSettings.Shared.Save();
    }
}
