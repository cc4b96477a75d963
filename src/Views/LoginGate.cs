/*
 * Gates actions behind login by showing the login dialog modally over the calling control's window
 * when no session exists. A relogin path clears the stored session first, and a helper recognises
 * 401 API errors.
 */
using Avalonia.Controls;
using GalmeZo.Network;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>
/// 操作前强制登录：未登录就拉起登录窗，登录成功才继续。
/// </summary>
public static class LoginGate
{
    /// <summary>确保已登录：未登录弹登录窗等用户登录。返回 true=已登录可继续。</summary>
    public static async Task<bool> EnsureAsync(Control from)
    {
        if (AuthStore.Shared.IsLoggedIn) return true;
        var owner = TopLevel.GetTopLevel(from) as Window;
        // Returns false without prompting when the control's top level is not a Window.
        if (owner == null) return false;
        var win = new LoginWindow();
        var ok = await win.ShowDialog<bool?>(owner);
        // Both checks are required; a dialog closed with null or false yields false.
        return ok == true && AuthStore.Shared.IsLoggedIn;
    }

    /// <summary>
    /// 401 = token 过期/被吊销。清掉本地登录态再拉起登录窗。
    /// </summary>
    public static async Task<bool> ReloginAsync(Control from)
    {
        // Logging out first stops EnsureAsync from returning early on the stale session.
        AuthStore.Shared.Logout();
        return await EnsureAsync(from);
    }

    public static bool IsUnauthorized(Exception e) =>
        e is ApiException { Code: 401 };
}
