/*
 * Builds the user center: a sidebar with an account summary and a tab menu, and a content area
 * that holds one view per tab. The constructor lays out the sidebar and menu, and LoadAsync fills
 * them in. LoadAsync refreshes AuthStore, builds the account panel, shows the starting tab, then
 * fetches the unread count to badge the menu. Child views that change the account get a callback.
 * After their own AuthStore refresh, that callback rebuilds the account panel from the new user
 * data. Every tab switch rebuilds the whole menu so the highlight follows the selected tab.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using GalmeZo.Models;
using GalmeZo.Network;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>用户中心</summary>
public sealed class UserCenterView : UserControl
{
    public enum Tab
    {
        Gold,
        Watching,
        Pay,
        Vip,
        Message,
        Nickname,
        Photo,
        Group,
    }

    private readonly Action<PlayEntry, string> _onPlay;
    private readonly Action<string> _onSelect;
    /// <summary>
    /// Selected tab. Show sets it, and BuildMenu reads it to style the matching item.
    /// </summary>
    private Tab _tab;
    private readonly StackPanel _menu = new();
    private readonly ContentControl _content = new();
    /// <summary>
    /// Account summary area. BuildAccount clears and refills it on every account change.
    /// </summary>
    private readonly StackPanel _account = new() { Spacing = 8 };
    /// <summary>
    /// Stays zero until LoadAsync's unread request succeeds. The Message item shows a badge only
    /// when this is above zero.
    /// </summary>
    private int _unread;

    /// <summary>
    /// Builds only the layout and an unbadged menu. The content area stays empty and the account
    /// panel unbuilt until LoadAsync runs.
    /// </summary>
    public UserCenterView(Action<PlayEntry, string> onPlay, Action<string> onSelect, Tab tab = Tab.Gold)
    {
        _onPlay = onPlay;
        _onSelect = onSelect;
        _tab = tab;

        var sidebar = new Border
        {
            Width = 240,
            Child = new StackPanel()
            {
                Children =
                {
                    new Border
                    {
                        Padding = new Thickness(16, 16, 16, 14),
                        Child = _account
                    },
                    new Border
                    {
                        Height = 1
                    }.Dyn(Border.BackgroundProperty, "border"),
                    _menu
                }
            }
        }.Dyn(Border.BackgroundProperty, "surface");

        var grid = new Grid();
        // The sidebar column sizes to its fixed 240 width, and the content takes the rest.
        grid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        Grid.SetColumn(sidebar, 0);
        Grid.SetColumn(_content, 1);
        grid.Children.Add(sidebar);
        grid.Children.Add(_content);
        Content = grid;

        // Built here so the sidebar has a menu before LoadAsync finishes.
        BuildMenu();
    }

    public async Task LoadAsync()
    {
        // Refreshes first so BuildAccount and the first tab view read the current user. Exceptions
        // from this call are not caught here and reach the caller.
        await AuthStore.Shared.RefreshAsync();
        BuildAccount();
        // Shown before the unread request so the content does not wait on it.
        Show(_tab);
        try
        {
            var unread = await ApiClient.Shared.UnreadAsync();
            _unread = unread.Total;
            // Rebuilt to add the badge. _tab is unchanged, so the highlight stays on the shown
            // tab.
            BuildMenu();
        }
        catch
        {
            // 未读数读不到不影响主功能
        }
    }

    private void BuildAccount()
    {
        // May be null, so every read below falls back for a missing user.
        var user = AuthStore.Shared.User;
        _account.Children.Clear();

        var avatar = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(20), ClipToBounds = true,
            Child = new AsyncImage { Url = user?.Photo, CornerRadius = new CornerRadius(20) },
        };

        var nickname = new TextBlock
        {
            Text = !string.IsNullOrEmpty(user?.Nickname) ? user.Nickname : user?.Uid ?? L10nFns.L("未登录"),
            FontSize = 14.5,
            FontWeight = FontWeight.SemiBold,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }.Dyn(TextBlock.ForegroundProperty, "text");

        var gold = new TextBlock
        {
            Text = L10nFns.L("BT币 ") + (user?.Gold ?? 0),
            FontSize = 12,
            FontFamily = "Consolas, Menlo, monospace",
        }.Dyn(TextBlock.ForegroundProperty, "textDim");

        _account.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                avatar,
                new StackPanel
                {
                    Spacing = 3,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { nickname, gold },
                },
            },
        });
        // The expiry line appears only for a non-null user with IsVip set.
        if (user is { IsVip: true })
        {
            _account.Children.Add(new TextBlock
            {
                Text = L10nFns.L("尊享会员至 ") + Ui.DateText(user.VipExpired),
                FontSize = 11.5,
            }.Dyn(TextBlock.ForegroundProperty, "warn"));
        }
        // 签到
        if (!AuthStore.Shared.IsLoggedIn)
        {
            // Logged-out users get no sign-in or logout button, so the panel ends at the summary.
            return;
        }
        // BuildAccount clears the panel first, so each rebuild makes a new SignButton that reloads
        // its own status.
        _account.Children.Add(new SignButton(OnAccountChanged));
        var logout = Ui.Button(L10nFns.L("退出登录"), () =>
        {
            AuthStore.Shared.Logout();
            // Only the account panel is rebuilt. The current tab's content stays as it was.
            OnAccountChanged();
        }, primary: false);
        logout.HorizontalAlignment = HorizontalAlignment.Stretch;
        _account.Children.Add(logout);
    }

    /// <summary>
    /// Shared callback for SignButton, logout and the Vip, Nickname and Photo views.
    /// </summary>
    private void OnAccountChanged() => BuildAccount();

    /// <summary>
    /// Re-creates all eight items. It runs from the constructor, from LoadAsync after the unread
    /// count arrives, and on every Show.
    /// </summary>
    private void BuildMenu()
    {
        _menu.Children.Clear();

        // Reads _tab and _unread when the menu is built, so each item's style reflects the state
        // at that moment.
        void Item(Tab item, string title)
        {
            var text = new TextBlock()
            {
                Text = title,
                FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = _tab == item ? FontWeight.SemiBold : FontWeight.Normal,
            }.Dyn(TextBlock.ForegroundProperty, _tab == item ? "accent" : "textDim");

            Control label = text;
            // With _unread = 3, the Message label becomes a two-column grid: the title fills the
            // left and a pill reading 3 sits on the right.
            if (item == Tab.Message && _unread > 0)
            {
                var dot = new Border
                {
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(6, 1),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Child = new TextBlock
                    {
                        Text = _unread.ToString(),
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                    },
                }.Dyn(Border.BackgroundProperty, "navNew");
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                Grid.SetColumn(text, 0);
                Grid.SetColumn(dot, 1);
                grid.Children.Add(text);
                grid.Children.Add(dot);
                label = grid;
            }

            var button = new Border
            {
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(16, 9),
                Margin = new Thickness(8, 2),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = label,
            };
            // The selected item keeps the surface2 background. The others are transparent and get
            // that colour only on hover.
            if (_tab == item)
            {
                button.Dyn(Border.BackgroundProperty, "surface2");
            }
            else
            {
                button.Background = Brushes.Transparent;
                Ui.Hover(button, "surface2");
            }
            // Clicking the current tab also calls Show, which replaces its view with a fresh one
            // and reloads it.
            button.PointerPressed += (_, _) => Show(item);

            _menu.Children.Add(button);
        }

        Item(Tab.Gold, L10nFns.L("BT币记录"));
        Item(Tab.Watching, L10nFns.L("继续观看"));
        Item(Tab.Pay, L10nFns.L("充值BT币（微信）"));
        Item(Tab.Vip, L10nFns.L("兑换尊享会员"));
        Item(Tab.Message, L10nFns.L("我的消息"));
        Item(Tab.Nickname, L10nFns.L("修改昵称"));
        Item(Tab.Photo, L10nFns.L("修改头像"));
        Item(Tab.Group, L10nFns.L("官方信息交流群"));
    }

    /// <summary>
    /// Sets _tab before BuildMenu so the highlight moves. Each call builds a new view and drops the
    /// old one from the content area.
    /// </summary>
    private void Show(Tab tab)
    {
        _tab = tab;
        BuildMenu();
        switch (tab)
        {
            case Tab.Gold:
                {
                    var view = new GoldLogView();
                    _content.Content = view;
                    // Not awaited. Show returns at once while the view loads its data.
                    view.LoadAsync();
                    break;
                }
            case Tab.Watching:
                {
                    var view = new WatchingView(_onPlay, _onSelect);
                    _content.Content = view;
                    view.LoadAsync();
                    break;
                }
            case Tab.Pay:
                // Pay, Vip, Nickname, Photo and Group views are only constructed. No load call is
                // made here.
                _content.Content = new PayView();
                break;
            case Tab.Vip:
                // Gets OnAccountChanged so the sidebar reflects the exchange.
                _content.Content = new VipExchangeView(OnAccountChanged);
                break;
            case Tab.Message:
                {
                    var view = new MessageView();
                    _content.Content = view;
                    view.LoadAsync();
                    break;
                }
            case Tab.Nickname:
                _content.Content = new NicknameView(OnAccountChanged);
                break;
            case Tab.Photo:
                _content.Content = new PhotoView(OnAccountChanged);
                break;
            case Tab.Group:
                _content.Content = new GroupView();
                break;
        }
    }
}

/// <summary>修改昵称</summary>
public sealed class NicknameView : UserControl
{
    private readonly Action _onChanged;
    private readonly TextBox _nickname;
    private readonly TextBox _code;
    private readonly Image _captcha;
    private readonly TextBlock _message;

    /// <summary>
    /// Prefills the current nickname, or empty with no user, and requests the first captcha right
    /// away.
    /// </summary>
    public NicknameView(Action onChanged)
    {
        _onChanged = onChanged;
        _nickname = Field(L10nFns.L("新昵称"));
        _nickname.Text = AuthStore.Shared.User?.Nickname ?? "";
        _code = Field(L10nFns.L("图片验证码"));
        // Narrowed so the captcha image fits beside it in the horizontal row.
        _code.Width = 160;
        _captcha = new Image
        {
            Width = 120,
            Height = 44,
            Stretch = Stretch.Uniform,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Each click fetches a new captcha. The task is not awaited.
        _captcha.PointerPressed += (_, _) => LoadCaptchaAsync();
        _message = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var save = Ui.Button(L10nFns.L("保存"), () => SubmitAsync());
        save.HorizontalAlignment = HorizontalAlignment.Left;

        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var page = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        page.Children.Add(Ui.SectionHeader(L10nFns.L("修改昵称")));
        page.Children.Add(_nickname);
        page.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { _code, _captcha },
        });
        page.Children.Add(new TextBlock { Text = L10nFns.L("点击图片可以换一张"), FontSize = 11.5 }
            .Dyn(TextBlock.ForegroundProperty, "textFaint"));
        page.Children.Add(_message);
        page.Children.Add(save);
        scroll.Content = page;
        Content = scroll;

        LoadCaptchaAsync();
    }

    /// <summary>
    /// Shared TextBox style. The foreground, background and border follow theme keys.
    /// </summary>
    private static TextBox Field(string watermark)
    {
        var box = new TextBox { Watermark = watermark, Height = 36, FontSize = 13, CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1), Padding = new Thickness(10, 0), VerticalContentAlignment = VerticalAlignment.Center, };
        box.Dyn(TemplatedControl.ForegroundProperty, "text");
        box.Dyn(TemplatedControl.BackgroundProperty, "surface");
        box.Dyn(TemplatedControl.BorderBrushProperty, "border");
        return box;
    }

    /// <summary>
    /// Replaces the captcha image with fresh bytes from the API. If the fetch or decode fails, the
    /// error appears in the message line instead.
    /// </summary>
    private async Task LoadCaptchaAsync()
    {
        try
        {
            var bytes = await ApiClient.Shared.CaptchaAsync(2);
            await using var stream = new MemoryStream(bytes);
            _captcha.Source = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            Message(ex.Message, true);
        }
    }

    /// <summary>
    /// Both values are trimmed before checking, so an all-space entry counts as empty and no
    /// request is sent.
    /// </summary>
    private async Task SubmitAsync()
    {
        var nickname = (_nickname.Text ?? "").Trim();
        var code = (_code.Text ?? "").Trim();
        if (nickname.Length == 0 || code.Length == 0)
        {
            Message(L10nFns.L("昵称和验证码都要填"), true);
            return;
        }
        try
        {
            await ApiClient.Shared.UpdateNicknameAsync(nickname, code);
            Message(L10nFns.L("昵称已更新"), false);
            // The store refresh comes before _onChanged so the rebuilt sidebar shows the new
            // nickname.
            await AuthStore.Shared.RefreshAsync();
            _onChanged();
        }
        catch (Exception ex)
        {
            Message(ex.Message, true);
            // After a failure the code box is cleared and a new captcha loaded, so the next try
            // starts with a new image and an empty code.
            _code.Text = "";
            await LoadCaptchaAsync();
        }
    }

    /// <summary>
    /// Stays visible until the next call replaces the text. The colour key is error for failures
    /// and accent otherwise.
    /// </summary>
    private void Message(string text, bool error)
    {
        _message.Text = text;
        _message.IsVisible = true;
        _message.Dyn(TextBlock.ForegroundProperty, error ? "error" : "accent");
    }
}

/// <summary>修改头像</summary>
public sealed class PhotoView : UserControl
{
    private readonly Action _onChanged;
    private readonly AsyncImage _preview;
    private readonly TextBlock _message;

    public PhotoView(Action onChanged)
    {
        _onChanged = onChanged;
        // Starts from the current user's photo, or no image with no user.
        _preview = new AsyncImage
        {
            Url = AuthStore.Shared.User?.Photo,
            CornerRadius = new CornerRadius(60),
            Width = 120,
            Height = 120,
        };
        _message = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var pick = Ui.Button(L10nFns.L("选择图片并上传"), () => PickAsync());
        pick.HorizontalAlignment = HorizontalAlignment.Left;

        var page = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        page.Children.Add(Ui.SectionHeader(L10nFns.L("修改头像")));
        page.Children.Add(_preview);
        page.Children.Add(new TextBlock { Text = L10nFns.L("支持 JPG / PNG / GIF / WebP，建议正方形图片"), FontSize = 11.5 }
            .Dyn(TextBlock.ForegroundProperty, "textFaint"));
        page.Children.Add(_message);
        page.Children.Add(pick);
        Content = page;
    }

    /// <summary>
    /// Returns silently with no storage provider, when the picker returns no file, or when the
    /// chosen file has no local path.
    /// </summary>
    private async Task PickAsync()
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider == null)
        {
            return;
        }
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L10nFns.L("选择头像图片"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(L10nFns.L("图片"))
                {
                    // Limits the picker to these extensions. Only the first chosen file is used.
                    Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp" },
                },
            },
        });
        if (files.Count == 0)
        {
            return;
        }
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        try
        {
            // Uploads from the local path and gets back the photo URL.
            var url = await ApiClient.Shared.UploadPhotoAsync(path);
            // Appends a t parameter with the current Unix seconds, joined by & when the URL
            // already has a query. For example, a.png?x=1 becomes a.png?x=1&t=<seconds>. The
            // preview Url then differs from any earlier value even if the server returns the same
            // URL.
            _preview.Url = url + (url.Contains('?') ? "&" : "?") + "t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Message(L10nFns.L("头像已更新"), false);
            // Refreshes the store before _onChanged so the sidebar avatar reads the new photo.
            await AuthStore.Shared.RefreshAsync();
            _onChanged();
        }
        catch (Exception ex)
        {
            Message(ex.Message, true);
        }
    }

    private void Message(string text, bool error)
    {
        _message.Text = text;
        _message.IsVisible = true;
        _message.Dyn(TextBlock.ForegroundProperty, error ? "error" : "accent");
    }
}

/// <summary>每日签到按钮</summary>
public sealed class SignButton : UserControl
{
    private readonly Action _onSigned;
    private SignStatus? _status;
    private readonly StackPanel _root = new() { Spacing = 5 };

    /// <summary>
    /// Renders the unsigned button at once, then loads the real status without awaiting.
    /// </summary>
    public SignButton(Action onSigned)
    {
        _onSigned = onSigned;
        Content = _root;
        Render();
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _status = await ApiClient.Shared.SignStatusAsync();
            Render();
        }
        catch
        {
            // 签到状态读不到就一直显示“签到领BT币”
        }
    }

    private void Render(string? message = null)
    {
        _root.Children.Clear();
        // A null status, before the load or after it fails, counts as not signed.
        var signed = _status?.Signed ?? false;
        // Once signed, the button is disabled and loses primary styling.
        var button = Ui.Button(signed ? L10nFns.L("今日已签到") : L10nFns.L("签到领BT币"), () => SignAsync(), primary: !signed);
        button.IsEnabled = !signed;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        _root.Children.Add(button);
        // The streak line needs Days above 1. Days = 1 shows nothing, and Days = 5 shows a
        // five-day streak.
        if (_status is { Days: > 1 })
        {
            _root.Children.Add(new TextBlock { Text = L10nFns.L($"已连续签到 {_status.Days} 天"), FontSize = 11.5 }
                .Dyn(TextBlock.ForegroundProperty, "textDim"));
        }
        if (message != null)
        {
            _root.Children.Add(new TextBlock { Text = message, FontSize = 11.5, TextWrapping = TextWrapping.Wrap }
                .Dyn(TextBlock.ForegroundProperty, "accent"));
        }
    }

    private async Task SignAsync()
    {
        try
        {
            var result = await ApiClient.Shared.SignAsync();
            // Marks the status as signed locally. Days keeps its previous value, or 1 if none was
            // loaded, and is not incremented here.
            _status = new SignStatus { Signed = true, Days = _status?.Days ?? 1 };
            // A positive Gold shows the reward amount. Zero or less shows the already-signed text.
            Render(result.Gold > 0 ? L10nFns.L($"签到成功，+{result.Gold} BT币") : L10nFns.L("今天已经签过了"));
            // Signing changes the coin balance, so the store is refreshed and the parent rebuilds the
            // account panel. That
            // rebuild creates a fresh SignButton, which reloads its status from the server and
            // drops the message rendered above, so the message stays up for 2 seconds first.
            await Task.Delay(2000);
            await AuthStore.Shared.RefreshAsync();
            _onSigned();
        }
        catch (Exception ex)
        {
            // Shows the error under the button in the accent colour. _status is left unchanged, so
            // the button stays as it was.
            Render(ex.Message);
        }
    }
}
