/*
 * Builds a fixed-width login dialog that collects an account and password and signs in through the
 * shared auth store. An image captcha row stays hidden until a login attempt fails with an API
 * code of 428. The submit path and the captcha loader share the window's fields: the busy flag,
 * the captcha id and the error line. After the first 428, every later failure fetches a new
 * captcha under a new id. On success the window closes with a result of true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalmeZo.Network;
using GalmeZo.Store;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GalmeZo.Views;

/// <summary>
/// 登录窗：账号密码登录，服务端要求时显示图片验证码。
/// </summary>
public sealed class LoginWindow : Window
{
    /// <summary>
    /// Each control held in a field is created before the Content tree is assembled, because that
    /// tree places these same instances.
    /// </summary>
    public LoginWindow()
    {
        Title = L10nFns.L("登录 BiT吧");
        AppPlatform.ApplyWindowIcon(this);
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = FontFamily.Parse("Microsoft YaHei UI, PingFang SC, Noto Sans CJK SC, WenQuanYi Micro Hei, Segoe UI, Inter");
        this.Dyn(BackgroundProperty, "surface");

        _account = Input(L10nFns.L("账号"));
        _password = Input(L10nFns.L("输入密码"));
        _password.PasswordChar = '●';
        // The eye button sits inside the password box and switches it between masked and plain
        // text.
        _password.InnerRightContent = EyeToggle(_password);
        _error = new TextBlock { IsVisible = false, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) }
            .Dyn(TextBlock.ForegroundProperty, "error");

        // The returned task is discarded. SubmitAsync catches failures from the login call itself
        // and shows them in the error line.
        _submit = Ui.Button(L10nFns.L("登录"), () => { _ = SubmitAsync(); }, primary: true);
        _submit.HorizontalAlignment = HorizontalAlignment.Stretch;
        _submit.Height = 44;
        _submit.CornerRadius = new CornerRadius(9);
        if (_submit.Content is TextBlock sb)
        {
            sb.FontSize = 14.5; sb.FontWeight = FontWeight.Bold;
            sb.VerticalAlignment = VerticalAlignment.Center;
        }

        _capBox = Input(L10nFns.L("图片中的字符"));
        _capImg = new Image { Width = 120, Height = 42, Stretch = Stretch.Fill };
        var capBtn = new Button
        {
            Content = new Border { Child = _capImg, CornerRadius = new CornerRadius(8), ClipToBounds = true, Background = Brushes.White },
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(capBtn, L10nFns.L("看不清？点一下换一张"));
        // Each click fetches a new image under a freshly generated id, so the previous answer no
        // longer applies.
        capBtn.Click += (_, _) => { _ = LoadCaptchaAsync(); };
        var capGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        capGrid.Children.Add(_capBox);
        Grid.SetColumn(capBtn, 1);
        capGrid.Children.Add(capBtn);
        // The row starts hidden, and SubmitAsync only requires or sends a captcha while it is
        // visible.
        _capRow = new StackPanel
        {
            IsVisible = false,
            Children = { FieldBlock(L10nFns.L("图片验证码"), capGrid) },
        };

        // Enter goes through the same busy guard as the button, so pressing it repeatedly cannot
        // start overlapping logins.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) _ = SubmitAsync();
            if (e.Key == Key.Escape) Close();
        };

        var forgot = LinkText(L10nFns.L("忘记密码？"), "info", () => Open(SiteUrl + "user/resetpwd"));
        forgot.HorizontalAlignment = HorizontalAlignment.Right;
        forgot.Margin = new Thickness(0, 0, 0, 14);

        Content = new Border
        {
            Padding = new Thickness(32, 32, 32, 28),
            Child = new StackPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Children =
                        {
                            Mono("[IxneTia]", 15, FontWeight.Bold)
                                .Dyn(TextBlock.ForegroundProperty, "accent"),
                            Mono(L10nFns.L(" · 登录"), 15, FontWeight.Normal)
                                .Dyn(TextBlock.ForegroundProperty, "textDim"),
                        },
                    },
                    new TextBlock { Text = L10nFns.L("欢迎回来"), FontSize = 21, FontWeight = FontWeight.SemiBold,
                        Margin = new Thickness(0, 6, 0, 6) }
                        .Dyn(TextBlock.ForegroundProperty, "text"),
                    new TextBlock { Text = L10nFns.L("登录你的 IxneTia 账号，继续你的分享与下载。"),
                        FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 24) }
                        .Dyn(TextBlock.ForegroundProperty, "textDim"),
                    FieldBlock(L10nFns.L("邮箱地址/手机号"), _account),
                    FieldBlock(L10nFns.L("密码"), _password),
                    _capRow,
                    forgot,
                    _error,
                    _submit,
                    Divider(),
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = L10nFns.L("还没有账号？"), FontSize = 13 }
                                .Dyn(TextBlock.ForegroundProperty, "textDim"),
                            LinkText(L10nFns.L("立即注册"), "accent", () => Open(SiteUrl + "user/register")),
                        },
                    },
                },
            },
        };
    }

    private static TextBlock Mono(string text, double size, FontWeight weight)
        => new() { Text = text, FontSize = size, FontWeight = weight, FontFamily = FontFamily.Parse("Cascadia Mono, Consolas, Menlo, monospace") };

    /// <summary>
    /// Stacks a small monospace label above its input, leaving 16 px below the block.
    /// </summary>
    private static StackPanel FieldBlock(string label, Control input) => new()
    {
        Spacing = 7,
        Margin = new Thickness(0, 0, 0, 16),
        Children =
        {
            Mono(label, 12.5, FontWeight.Normal).Dyn(TextBlock.ForegroundProperty, "textDim"),
            input,
        },
    };

    private static TextBox Input(string placeholder)
    {
        var box = new TextBox
        {
            Watermark = placeholder,
            Height = 42,
            FontSize = 14.5,
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(13, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        return box.Dyn(TextBox.ForegroundProperty, "text").Dyn(TextBox.BackgroundProperty, "surface2")
                  .Dyn(TextBox.BorderBrushProperty, "border");
    }

    /// <summary>输入框右侧的小眼睛按钮：切换显示/隐藏密码</summary>
    private static Button EyeToggle(TextBox box)
    {
        var icon = new TextBlock { Text = "👁", FontSize = 14, VerticalAlignment = VerticalAlignment.Center }
            .Dyn(TextBlock.ForegroundProperty, "textDim");
        var button = new Button
        {
            Content = icon,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = false,
        };
        ToolTip.SetTip(button, L10nFns.L("显示/隐藏密码"));
        button.Click += (_, _) =>
        {
            // '\0' turns masking off, so each click alternates between plain text and '●'.
            box.PasswordChar = box.PasswordChar == '\0' ? '●' : '\0';
            // The icon dims to 0.55 while the password is visible and returns to full opacity when
            // it is masked again.
            icon.Opacity = box.PasswordChar == '\0' ? 0.55 : 1;
        };
        return button;
    }

    private static TextBlock LinkText(string text, string colorKey, System.Action onClick)
    {
        var t = new TextBlock { Text = text, FontSize = 13, Cursor = new Cursor(StandardCursorType.Hand) }
            .Dyn(TextBlock.ForegroundProperty, colorKey);
        // The action fires on a press of any pointer button, not only on a click.
        t.PointerPressed += (_, _) => onClick();
        t.PointerEntered += (_, _) => t.TextDecorations = TextDecorations.Underline;
        t.PointerExited += (_, _) => t.TextDecorations = null;
        return t;
    }

    private static Grid Divider()
    {
        // Three columns: two star columns hold the rules, and the auto column in the middle holds
        // the text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(0, 22, 0, 18) };
        var l = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center }.Dyn(Border.BackgroundProperty, "border");
        var r = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center }.Dyn(Border.BackgroundProperty, "border");
        var text = Mono(L10nFns.L("或"), 12, FontWeight.Normal).Dyn(TextBlock.ForegroundProperty, "textFaint");
        text.Margin = new Thickness(12, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(r, 2);
        grid.Children.Add(l); grid.Children.Add(text); grid.Children.Add(r);
        return grid;
    }

    private static void Open(string url)
    {
        // Shell execution passes the URL to the operating system's default handler. Any failure to
        // launch is swallowed, so the click simply does nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { /* ignore */ }
    }

    private async Task SubmitAsync()
    {
        // _busy stays true from here until the catch block's captcha reload finishes, so input
        // during that whole span is ignored.
        if (_busy) return;
        // The account is trimmed but the password is not, so leading or trailing spaces in a
        // password are sent as typed.
        string account = _account.Text?.Trim() ?? "", password = _password.Text ?? "";
        if (account.Length == 0 || password.Length == 0)
        {
            Error(L10nFns.L("请填写账号和密码"));
            return;
        }
        string captcha = _capBox.Text?.Trim() ?? "";
        // A blank captcha only blocks submission while the row is visible. Otherwise the captcha
        // box is ignored.
        if (_capRow.IsVisible && captcha.Length == 0)
        {
            Error(L10nFns.L("请输入图片验证码"));
            _capBox.Focus();
            return;
        }

        _busy = true;
        Error(null);
        if (_submit.Content is TextBlock sb) sb.Text = L10nFns.L("登录中…");
        _submit.IsEnabled = false;
        try
        {
            // The captcha id and answer are sent only while the row is shown. Before any 428
            // response, both are passed as null.
            await AuthStore.Shared.LoginAsync(account, password, _capRow.IsVisible ? _cid : null, _capRow.IsVisible ? captcha : null);
            // true becomes the dialog result for whoever awaited this window.
            Close(true);
        }
        catch (System.Exception ex)
        {
            Error(ex.Message);
            if (_submit.Content is TextBlock b) b.Text = L10nFns.L("登录");
            _submit.IsEnabled = true;
            // An ApiException with code 428 is the only thing that reveals the captcha row. It is
            // never hidden again while the window is open.
            if (ex is ApiException { Code: 428 }) _capRow.IsVisible = true;
            // Once the row is visible, any failure, not only a 428, reloads the captcha, because
            // the server will not accept the old id a second time.
            if (_capRow.IsVisible) await LoadCaptchaAsync();
        }
        _busy = false;
    }

    private async Task LoadCaptchaAsync()
    {
        // Builds a 24-character id with a cryptographic RNG. The alphabet has 56 symbols: letters
        // without I, O, l and o, plus the digits 2–9. That gives 56^24 possible ids.
        _cid = new string(Enumerable.Range(0, 24).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789"[System.Security.Cryptography.RandomNumberGenerator.GetInt32(
            "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789".Length)]).ToArray());
        // The stale answer is cleared before the request, so the box is already empty even if the
        // new image fails to load.
        _capBox.Text = "";
        try
        {
            byte[] png = await ApiClient.Shared.LoginCaptchaAsync(_cid);
            // A failed download and an undecodable PNG both land in the catch. Either way the
            // message replaces any login error currently shown.
            _capImg.Source = new Bitmap(new MemoryStream(png));
        }
        catch (System.Exception ex) { Error(ex.Message); }
    }

    /// <summary>
    /// Passing null or an empty string clears the text and hides the line.
    /// </summary>
    private void Error(string? message)
    {
        _error.Text = message ?? "";
        _error.IsVisible = !string.IsNullOrEmpty(message);
    }

    private readonly TextBox _account, _password;
    private readonly TextBlock _error;
    private readonly Button _submit;
    private readonly StackPanel _capRow;
    private readonly TextBox _capBox;
    private readonly Image _capImg;
    private bool _busy;
    /// <summary>
    /// Holds the id of the captcha currently on screen. It is regenerated before every request, so
    /// it changes even when that request fails.
    /// </summary>
    private string _cid = "";

    private const string SiteUrl = "https://www.portal.example/";
}
