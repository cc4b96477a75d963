/*
 * Builds several community panels in code: a top-up tier list with a payment QR card, a group-join
 * QR page, a two-tab message center, and a post board with category filters, paging and a detail
 * view. Each view swaps one content host between a loading placeholder, an error panel with retry,
 * and results fetched through the shared ApiClient. MessageView.Card is reused by CommunityView,
 * so cards in both lists look the same, and QrCard is shared by the two QR pages. Colors are bound
 * by theme key names through Dyn, except for the QR card's white backing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeZo.Models;
using GalmeZo.Network;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>充值BT币：四档面额 + 微信收款码。</summary>
public sealed class PayView : UserControl
{
    /// <summary>
    /// Remote image address handed to QrCard, where AsyncImage loads it at runtime.
    /// </summary>
    private const string Qr = "https://cdn.shop.example/pay/wechat_qr.jpg";

    /// <summary>
    /// The tiers are for display only. Prices are shown as written, while the coin descriptions go
    /// through L10nFns.L, and no selection is ever read from them.
    /// </summary>
    private static readonly (string Price, string Detail)[] Tiers = new[]
    {
        ("¥9.9", L10nFns.L("100 枚 BT 币")),
        ("¥29.9", L10nFns.L("350 枚 BT 币")),
        ("¥49.9", L10nFns.L("700 枚 BT 币")),
        ("¥100", L10nFns.L("1500 枚 BT 币")),
    };

    public PayView()
    {
        var tiers = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // Each tier gets one fixed-width bordered card, laid out left to right. Four cards at 150
        // px plus three 10 px gaps make the row 630 px wide.
        foreach (var (price, detail) in Tiers)
        {
            tiers.Children.Add(new Border
            {
                Width = 150,
                Padding = new Thickness(14, 12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = price, FontSize = 16, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "text"),
                        new TextBlock { Text = detail, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "textDim"),
                    },
                },
            }.Dyn(Border.BackgroundProperty, "surface2").Dyn(Border.BorderBrushProperty, "borderSoft"));
        }

        // Horizontal scrolling is turned off, so the view's width limits the wrapping description
        // text.
        var content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Thickness(24),
                Children =
                {
                    Ui.SectionHeader(L10nFns.L("充值BT币（微信）")),
                    new TextBlock { Text = L10nFns.L("微信扫码充值；如果可以，更建议用支付宝直接开通尊享会员，免充值即可下载"), FontSize = 13, TextWrapping = TextWrapping.Wrap }
                        .Dyn(TextBlock.ForegroundProperty, "textDim"),
                    new TextBlock { Text = L10nFns.L("充值档位（无需选择，只做介绍使用）"), FontSize = 12 }.Dyn(TextBlock.ForegroundProperty, "textFaint"),
                    tiers,
                    new QrCard(Qr, 260),
                },
            },
        };
        Content = content;
    }
}

/// <summary>扫码加入官方交流群。</summary>
public sealed class GroupView : UserControl
{
    /// <summary>
    /// Remote image address handed to the shared QrCard.
    /// </summary>
    private const string Qr = "https://www.site.example/external/static/image/wx_group.webp";

    public GroupView()
    {
        Content = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock { Text = L10nFns.L("官方信息交流群"), FontSize = 17, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center }
                    .Dyn(TextBlock.ForegroundProperty, "text"),
                new TextBlock { Text = L10nFns.L("扫码加入，获取最新公告和站点动态"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center }
                    .Dyn(TextBlock.ForegroundProperty, "textDim"),
                new QrCard(Qr, 260),
            },
        };
    }
}

/// <summary>
/// Shows an image loaded from a URL inside a padded white card at the given square size. The border
/// color follows the theme, but the white backing stays fixed.
/// </summary>
public sealed class QrCard : UserControl
{
    public QrCard(string url, double size)
    {
        // Left alignment keeps the card at its own size instead of stretching it to the parent.
        // For a size of 260, the 12 px padding and 1 px border make the card 286 px square.
        Content = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new AsyncImage { Url = url, Natural = true, Width = size, Height = size },
        }.Dyn(Border.BorderBrushProperty, "border");
    }
}

/// <summary>消息中心：评论提醒 / 站内留言两个标签。</summary>
public sealed class MessageView : UserControl
{
    /// <summary>
    /// The single host that is swapped between loading, error, empty and list content.
    /// </summary>
    private readonly ContentControl _body = new();
    private readonly StackPanel _tabs = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    /// <summary>
    /// Id of the selected tab, either "notice" or "board". LoadAsync also compares against it to
    /// tell whether a finished request is still current.
    /// </summary>
    private string _tab = "notice";

    public MessageView()
    {
        // The placeholder stays until some caller runs LoadAsync, because the constructor does not
        // start a load.
        _body.Content = Ui.Loading("加载中…");
        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children =
            {
                new StackPanel { Spacing = 12, Margin = new Thickness(24, 24, 24, 12), Children =
                {
                    Ui.SectionHeader(L10nFns.L("我的消息")),
                    _tabs,
                }},
            },
        };
        ((Grid)Content!).Children.Add(_body);
        // Row 0 holds the header and tab chips at auto height. The body gets the remaining star
        // row, which gives its ScrollViewer a bounded height.
        Grid.SetRow(((Grid)Content).Children[0], 0);
        Grid.SetRow(_body, 1);

        BuildTabs();
    }

    /// <summary>
    /// Both chips are rebuilt from scratch each time, so the selected look always matches _tab.
    /// </summary>
    private void BuildTabs()
    {
        _tabs.Children.Clear();
        foreach (var (id, label) in new[] { ("notice", L10nFns.L("评论提醒")), ("board", L10nFns.L("站内留言")) })
        {
            // Clicking the active chip does nothing. Otherwise the click stores the new id,
            // redraws the chips and starts a load without awaiting it.
            _tabs.Children.Add(Ui.Chip(label, _tab == id, () =>
            {
                if (_tab == id) return;
                _tab = id;
                BuildTabs();
                _ = LoadAsync();
            }));
        }
    }

    public async Task LoadAsync()
    {
        _body.Content = Ui.Loading("加载中…");
        // The tab is taken when the load starts. A result that arrives after a switch is dropped.
        var tab = _tab;
        try
        {
            var data = await ApiClient.Shared.MessagesAsync(tab, "all");
            if (tab != _tab) return;
            _body.Content = tab == "notice" ? RenderNotice(data) : RenderBoard(data);
        }
        catch (Exception e)
        {
            if (tab != _tab) return;
            // Retry runs LoadAsync again, which reads _tab anew, so it loads whichever tab is
            // current when the button is clicked.
            _body.Content = Ui.Error(e.Message, () => _ = LoadAsync());
        }
    }

    /// <summary>
    /// A null Notice and an empty list are handled differently: null shows a service-unavailable
    /// message, and an empty list shows a no-reminders message.
    /// </summary>
    private Control RenderNotice(MessageData data)
    {
        if (data.Notice is null) return Ui.Empty(L10nFns.L("评论服务暂时不可用，稍后再看看"));
        if (data.Notice.List.Count == 0) return Ui.Empty(L10nFns.L("还没有评论提醒"));

        var stack = new StackPanel { Spacing = 10 };
        foreach (var item in data.Notice.List)
        {
            // The post title is looked up by Did only when Did is non-empty. An empty Did or a
            // missing key leaves the header without the bracketed title.
            var title = item.Did is { Length: > 0 } did && data.Notice.Titles.TryGetValue(did, out var t) ? t : null;
            // Any type other than like or reply is worded as a mention.
            var action = item.Type switch { "like" => L10nFns.L("赞了你的评论"), "reply" => L10nFns.L("回复了你"), _ => L10nFns.L("提到了你") };
            // For example, nickname A, type reply and title T give A followed by the localized
            // reply phrase and T in full-width brackets. Unread items are semibold in the full
            // text color, and read ones are dimmed.
            var header = new TextBlock
            {
                Text = item.Nickname + " " + action + (title is null ? "" : "（" + title + "）"),
                FontSize = 13,
                FontWeight = item.Unread ? FontWeight.SemiBold : FontWeight.Normal,
                TextWrapping = TextWrapping.Wrap,
            }.Dyn(TextBlock.ForegroundProperty, item.Unread ? "text" : "textDim");

            var body = new StackPanel { Spacing = 6, Children = { header } };
            if (!string.IsNullOrWhiteSpace(item.Content)) body.Children.Add(Quote(Html.PlainText(item.Content)));
            if (!string.IsNullOrWhiteSpace(item.Target?.Content)) body.Children.Add(Sub(L10nFns.L("我的原文：") + Html.PlainText(item.Target.Content)));
            // Dateshow takes priority over formatting Created. Only a null Dateshow falls back to
            // the formatted date.
            body.Children.Add(Sub(item.Dateshow ?? Ui.DateText(item.Created, "yyyy-MM-dd HH:mm")));

            stack.Children.Add(Card(body));
        }
        return Scroll(stack);
    }

    private Control RenderBoard(MessageData data)
    {
        // An empty Board list shows a placeholder instead of an empty scroll area.
        if (data.Board.Count == 0) return Ui.Empty(L10nFns.L("还没有站内留言"));

        var stack = new StackPanel { Spacing = 10 };
        foreach (var item in data.Board)
        {
            var body = new StackPanel { Spacing = 6 };
            body.Children.Add(new TextBlock { Text = Html.PlainText(item.Content), FontSize = 13, TextWrapping = TextWrapping.Wrap }
                .Dyn(TextBlock.ForegroundProperty, "text"));
            // The quote appears only when a reply exists and its Message is non-empty. The
            // property pattern rejects a null reply and a null or empty message in one test.
            if (item.Reply is { Message: { Length: > 0 } } reply)
                body.Children.Add(Quote(reply.Name + "：" + Html.PlainText(reply.Message)));
            body.Children.Add(Sub(Ui.DateText(item.Created, "yyyy-MM-dd HH:mm")));
            stack.Children.Add(Card(body));
        }
        return Scroll(stack);
    }

    /// <summary>
    /// Margins are set only on the sides and bottom, because the header row above already ends with
    /// a 12 px margin.
    /// </summary>
    private static Control Scroll(Control content) => new ScrollViewer
    {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        Content = new Border { Margin = new Thickness(24, 0, 24, 24), Child = content },
    };

    /// <summary>
    /// Internal so that CommunityView can build its post and reply cards with the same look.
    /// </summary>
    internal static Border Card(Control body) => new Border
    {
        Padding = new Thickness(14),
        CornerRadius = new CornerRadius(10),
        BorderThickness = new Thickness(1),
        Child = body,
    }.Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "borderSoft");

    /// <summary>
    /// Quoted text is marked by a 2 px accent rule on the left edge only.
    /// </summary>
    private static Control Quote(string text) => new Border
    {
        Padding = new Thickness(10, 6),
        BorderThickness = new Thickness(2, 0, 0, 0),
        Child = new TextBlock { Text = text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap }
            .Dyn(TextBlock.ForegroundProperty, "textDim"),
    }.Dyn(Border.BorderBrushProperty, "accent");

    /// <summary>
    /// Small faint text for metadata lines, at 11.5 px here.
    /// </summary>
    private static Control Sub(string text) => new TextBlock { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap }
        .Dyn(TextBlock.ForegroundProperty, "textFaint");
}

/// <summary>社区：分类筛选 + 分页的帖子列表，点开看正文和回复，可点赞。</summary>
public sealed class CommunityView : UserControl
{
    /// <summary>"" means all; the others are sent as-is and match the posts' Category values.</summary>
    private static readonly string[] Filters = { "", "求片", "讨论", "公告" };
    /// <summary>
    /// The single host swapped between loading, the list screen, a post detail and error panels.
    /// </summary>
    private readonly ContentControl _body = new();
    /// <summary>
    /// The filter and page are read at each LoadAsync call. Changing the filter resets the page to
    /// 1, so a new category always starts at its first page.
    /// </summary>
    private string _filter = "";
    private int _page = 1;

    public CommunityView() { _body.Content = Ui.Loading("加载中…"); Content = _body; }

    /// <summary>
    /// Each call fetches the current filter and page and rebuilds the whole list screen from the
    /// response, chips and pager included. That way _filter and _page are the only state carried
    /// between loads.
    /// </summary>
    public async Task LoadAsync()
    {
        _body.Content = Ui.Loading("加载中…");
        try
        {
            var (posts, meta) = await ApiClient.Shared.BbsListAsync(_filter, _page);
            var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var filter in Filters)
            {
                // The empty filter is labelled with the localized "all" text, and the other
                // filters are localized from their own value.
                chips.Children.Add(Ui.Chip(L10nFns.L(filter == "" ? "全部" : filter), _filter == filter, () =>
                {
                    if (_filter == filter) return;
                    _filter = filter;
                    _page = 1;
                    _ = LoadAsync();
                }));
            }
            var list = new StackPanel { Spacing = 10 };
            foreach (var post in posts) list.Children.Add(Row(post));
            // An empty page shows a placeholder, and the pager below is still built from meta.
            if (posts.Count == 0) list.Children.Add(Ui.Empty(L10nFns.L("还没有帖子")));
            // The Pager callback stores the chosen page and reloads with the current filter.
            _body.Content = Scroll(new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    Ui.SectionHeader(L10nFns.L("社区")),
                    chips,
                    list,
                    new Pager(meta, _page, p => { _page = p; _ = LoadAsync(); }),
                },
            });
        }
        catch (Exception ex) { _body.Content = Ui.Error(ex.Message, () => _ = LoadAsync()); }
    }

    /// <summary>
    /// The whole card is clickable. Pressing it opens the post detail in _body in place of the
    /// list.
    /// </summary>
    private Control Row(BbsPost post)
    {
        var card = MessageView.Card(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = post.Title, FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap }
                    .Dyn(TextBlock.ForegroundProperty, "text"),
                Sub(Info(post) + "  ·  " + L10nFns.L("赞") + " " + post.Likes + "  ·  " + L10nFns.L("回复") + " " + post.ReplyCount),
            },
        });
        card.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        Ui.Hover(card, "surface2");
        card.PointerPressed += (_, _) => _ = OpenAsync(post.Did);
        return card;
    }

    /// <summary>
    /// Fetches one post by its Did and renders its content as a run of text and image segments from
    /// Html.Segments. For an image segment, the text is used as the image address.
    /// </summary>
    private async Task OpenAsync(string did)
    {
        _body.Content = Ui.Loading("加载中…");
        try
        {
            var post = await ApiClient.Shared.BbsItemAsync(did);
            var content = new StackPanel { Spacing = 8 };
            foreach (var (kind, text) in Html.Segments(post.Content))
            {
                if (kind == Html.SegmentKind.Image)
                    content.Children.Add(new AsyncImage { Url = text, Natural = true, HorizontalAlignment = HorizontalAlignment.Left });
                else
                    content.Children.Add(new TextBlock { Text = text, FontSize = 14, LineHeight = 24, TextWrapping = TextWrapping.Wrap }
                        .Dyn(TextBlock.ForegroundProperty, "text"));
            }

            var error = new TextBlock { FontSize = 12, IsVisible = false, VerticalAlignment = VerticalAlignment.Center }
                .Dyn(TextBlock.ForegroundProperty, "error");
            // The button variable is declared first so the click lambda can capture it. The lambda
            // then gets the real button once Ui.Button has returned.
            Button like = null!;
            like = Ui.Button(LikeText(post), () => _ = LikeAsync(did, post, like, error));

            // Going back refetches the list through LoadAsync instead of restoring the old
            // controls. The saved filter and page are kept, and like and reply counts come fresh
            // from the server.
            var back = Ui.Button(L10nFns.L("返回列表"), () => _ = LoadAsync());
            back.HorizontalAlignment = HorizontalAlignment.Left;
            var page = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    back,
                    Ui.SectionHeader(post.Title),
                    Sub(Info(post)),
                    MessageView.Card(content),
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { like, error } },
                    Ui.SectionHeader(L10nFns.L("回复") + " (" + post.Replies.Count + ")"),
                },
            };
            // With no replies, the header still reads (0) and a hint line is added below it.
            if (post.Replies.Count == 0) page.Children.Add(Sub(L10nFns.L("还没有回复")));
            foreach (var reply in post.Replies)
            {
                page.Children.Add(MessageView.Card(new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        Sub(reply.Nickname + "  ·  " + Ui.DateText(reply.Created, "yyyy-MM-dd HH:mm")),
                        new TextBlock { Text = Html.PlainText(reply.Content), FontSize = 13, TextWrapping = TextWrapping.Wrap }
                            .Dyn(TextBlock.ForegroundProperty, "text"),
                    },
                }));
            }
            _body.Content = Scroll(page);
        }
        catch (Exception ex) { _body.Content = Ui.Error(ex.Message, () => _ = OpenAsync(did)); }
    }

    /// <summary>
    /// Login is checked first, and nothing is sent if LoginGate.EnsureAsync returns false. The
    /// request asks for the opposite of the current Liked flag. The server's Likes and Liked then
    /// overwrite the post object that the button captured, so the next click toggles back. A
    /// failure keeps the old values and shows the message next to the button.
    /// </summary>
    private async Task LikeAsync(string did, BbsPost post, Button like, TextBlock error)
    {
        if (!await LoginGate.EnsureAsync(this)) return;
        try
        {
            var result = await ApiClient.Shared.BbsLikeAsync(did, post.Liked ? "unlike" : "like");
            post.Likes = result.Likes;
            post.Liked = result.Liked;
            ((TextBlock)like.Content!).Text = LikeText(post);
            // A successful like hides any earlier failure text.
            error.IsVisible = false;
        }
        catch (Exception ex)
        {
            error.Text = L10nFns.L("点赞失败：") + ex.Message;
            error.IsVisible = true;
        }
    }

    /// <summary>
    /// For example, a liked post with 12 likes shows the localized liked label followed by " 12".
    /// </summary>
    private static string LikeText(BbsPost post) => L10nFns.L(post.Liked ? "已赞" : "赞") + " " + post.Likes;

    /// <summary>
    /// Category goes through L10nFns.L, so the category names also act as localization keys.
    /// </summary>
    private static string Info(BbsPost post) =>
        L10nFns.L(post.Category) + "  ·  " + post.Nickname + "  ·  " + Ui.DateText(post.Created, "yyyy-MM-dd HH:mm");

    /// <summary>
    /// Uses a 24 px margin on every side because this view has no separate header row above its
    /// scroll area.
    /// </summary>
    private static Control Scroll(Control content) => new ScrollViewer
    {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        Content = new Border { Margin = new Thickness(24), Child = content },
    };

    /// <summary>
    /// Small faint text for metadata lines, at 12 px here.
    /// </summary>
    private static Control Sub(string text) => new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap }
        .Dyn(TextBlock.ForegroundProperty, "textFaint");
}
