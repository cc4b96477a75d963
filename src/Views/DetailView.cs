/*
 * Builds a scrollable detail page for one item fetched by its id, and keeps its interactive parts
 * live afterwards. The constructor only shows a loading line. LoadAsync fetches the item, then
 * Render clears the root and adds the hero, intro, play list, share, torrent and related sections
 * in that order, skipping the optional ones when they have nothing to show. The share and torrent
 * sections keep their list panels in fields, so later clicks can refill only those lists. Torrent
 * order lives in _sortMode and _ascending, and the resolution filter lives in the shared app
 * settings; RenderTorrents applies both each time it rebuilds the cards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeZo.Models;
using GalmeZo.Network;
using GalmeZo.Store;

namespace GalmeZo.Views;

/// <summary>影片详情页：海报 + 简介 + 列表 + 感兴趣 + 网盘资源 + 种子</summary>
public sealed class DetailView : UserControl
{
    const double PosterWidth = 220, PosterHeight = 325; // 500×739 的比例
    const double InfoRowHeight = 23;
    const double LabelWidth = 52;
    readonly string _did;
    /// <summary>
    /// Optional host callbacks. The handlers here call them through ?.Invoke, so a null callback
    /// makes that click do nothing; _onSelect is handed to PosterGrid as it is.
    /// </summary>
    readonly Action<string>? _onSelect;
    readonly Action<string, string, Dictionary<string, string>>? _onFilter;
    readonly Action<PlayEntry, string>? _onPlay;
    readonly Action<string, Torrent>? _onDownload;
    readonly StackPanel _root;
    /// <summary>
    /// The last rendered item. ToggleSort reads it so that a sort click can rebuild the torrent
    /// list without being passed an ItemDetail.
    /// </summary>
    ItemDetail? _detail;
    public enum TorrentSort { Episode, Size, Date }
    /// <summary>
    /// Null means server order. Only one mode is active at a time, and _ascending only changes the
    /// arrow and order for Size and Date, since ToggleSort resets it to false for Episode.
    /// </summary>
    TorrentSort? _sortMode;
    bool _ascending;
    StackPanel? _torrentList;
    /// <summary>
    /// Resolution chips keyed by filter key ("" for all, "4k", "1080", "720"). ResBar refills this
    /// map and UpdateResChips restyles its entries.
    /// </summary>
    readonly Dictionary<string, (Border Box, TextBlock Text, TextBlock Count)> _resChips = new();
    /// <summary>
    /// Both list panels are created by their section builders before the first fill. RenderPan and
    /// RenderTorrents return at once while the panels are still null.
    /// </summary>
    StackPanel? _panList;
    Border? _panFormBox;

    /// <summary>
    /// Only stores the id and callbacks and shows a loading line; nothing is fetched until the host
    /// calls LoadAsync.
    /// </summary>
    public DetailView(string did, Action<string>? onSelect = null,
                      Action<string, string, Dictionary<string, string>>? onFilter = null,
                      Action<PlayEntry, string>? onPlay = null,
                      Action<string, Torrent>? onDownload = null)
    {
        _did = did; _onSelect = onSelect; _onFilter = onFilter; _onPlay = onPlay; _onDownload = onDownload;
        _root = new StackPanel { Spacing = 26, Margin = new Thickness(24) };
        // Horizontal scrolling is disabled so that wrapping text and wrap panels get a bounded
        // width from the viewport instead of growing sideways.
        Content = new ScrollViewer { Content = _root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        _root.Children.Add(new TextBlock { Text = L10nFns.L("加载中…"), Margin = new Thickness(0, 120, 0, 0), HorizontalAlignment = HorizontalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "textDim"));
    }

    /// <summary>
    /// Fetches the item and renders it; any exception replaces the whole page with the error
    /// message. RenderPan also hands this method to every PanCard, so it can run again later and
    /// rebuild every section from fresh data.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // The second element of the tuple returned by GetAsync is not needed here and is
            // discarded.
            var (d, _) = await ApiClient.Shared.GetAsync<ItemDetail>("api/item", new Dictionary<string, string> { ["did"] = _did });
            Render(d);
        }
        catch (Exception ex)
        {
            _root.Children.Clear();
            _root.Children.Add(new TextBlock { Text = L10nFns.L("加载失败：") + ex.Message, Margin = new Thickness(0, 120, 0, 0), HorizontalAlignment = HorizontalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "error"));
        }
    }

    void Render(ItemDetail d)
    {
        _detail = d;
        // Clearing first makes a repeated render replace the page instead of appending a second
        // copy below it.
        _root.Children.Clear();
        _root.Children.Add(Hero(d));
        // The intro is added only when Text has non-whitespace content, and the play list and
        // related grid only when they are non-empty. The share and torrent sections are always
        // added, and the share one carries the submit form even when there are no shares.
        if (!string.IsNullOrWhiteSpace(d.Text)) _root.Children.Add(IntroSection(d));
        if (d.PlayList.Count > 0) _root.Children.Add(PlaySection(d));
        _root.Children.Add(PanSection(d));
        _root.Children.Add(TorrentSection(d));
        if (d.Interested.Count > 0) _root.Children.Add(InterestedSection(d));
    }

    #region 头部：海报 + 信息

    Control Hero(ItemDetail d)
    {
        // 海报必须封顶尺寸：外部装进 Grid / 高 WrapPanel 时若无界，Stretch 会把厚海报撑得铺满高度。
        var poster = new Border
        {
            Width = PosterWidth, Height = PosterHeight,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new AsyncImage { Url = d.Image, CornerRadius = new CornerRadius(8) }
        };

        // MinHeight matches the poster so that the star rows built below have height to spread
        // into.
        var info = new StackPanel { MinHeight = PosterHeight, Spacing = 0 };
        info.Children.Add(new TextBlock { Text = d.Title, FontSize = 22,
            FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "text"));
        if (!string.IsNullOrEmpty(d.Alias))
            info.Children.Add(new TextBlock { Text = d.Alias, FontSize = 13.5, Margin = new Thickness(0, 4, 0, 0) }.Dyn(TextBlock.ForegroundProperty, "textDim"));

        AddInfoRow(info, L10nFns.L("类型"), d.Tags, "tag");
        AddInfoRow(info, L10nFns.L("主演"), d.Stars, "star");
        AddInfoRow(info, L10nFns.L("导演"), d.Director, "director");
        AddInfoRow(info, L10nFns.L("地区"), d.Country, "country");
        // 上映时间点进去就是那年上映的影片；更新时间不能点。
        var year = Year(d.Showdate);
        // With a readable year, the date becomes a link that filters by showtime=year while still
        // showing the full Showdate text. Otherwise any raw date is shown as plain text.
        if (year != null)
        {
            var link = new MetaLink(d.Showdate ?? year, () => _onFilter?.Invoke(year, L10nFns.L("年上映的影片"),
                new Dictionary<string, string> { ["showtime"] = year }));
            info.Children.Add(Row(L10nFns.L("上映时间"), link));
        }
        else AddPlainRow(info, L10nFns.L("上映时间"), d.Showdate);
        AddPlainRow(info, L10nFns.L("更新时间"), d.Updated);
        // A score that fails to parse, or is 1 or lower, shows no row. For example, "7.86" parses
        // to 7.86 and is displayed as "7.9".
        if (double.TryParse(d.Score, NumberStyles.Any, CultureInfo.InvariantCulture, out var score) && score > 1)
            info.Children.Add(Row(L10nFns.L("评分"), new TextBlock { Text = score.ToString("0.0"), FontSize = 15, FontWeight = FontWeight.Bold }.Dyn(TextBlock.ForegroundProperty, "accent")));

        // 各行搬进 Grid，行与行之间用星号行撑开，凑满海报高度
        var children = info.Children.ToList();
        // Children are detached from the StackPanel first because a control can have only one
        // parent; each one is then placed in the grid.
        foreach (var c in children) info.Children.Remove(c);
        var grid = new Grid { MinHeight = PosterHeight };
        // For n rows the grid gets 2n-1 definitions, with auto rows at even indices and star rows
        // between them. For example, three children land in rows 0, 2 and 4, with stars at 1 and
        // 3, so any height beyond the content is shared equally by the gaps.
        for (var i = 0; i < children.Count; i++)
        {
            if (i > 0) grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var c = children[i];
            // The auto row just added is always the last definition, so its index is Count - 1.
            Grid.SetRow(c, grid.RowDefinitions.Count - 1);
            grid.Children.Add(c);
        }
        // 海报和信息不会撑开彼此：宽度由 Auto/Star 分清，海报更厚时整体居上，而不是拉高信息区。
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(poster, 0);
        // The left margin on the info grid, not on the poster, creates the gap between the two
        // columns.
        grid.Margin = new Thickness(22, 0, 0, 0);
        Grid.SetColumn(grid, 1);
        row.Children.Add(poster); row.Children.Add(grid);
        return row;
    }

    /// <summary>短横线常做区间分隔符，不交给 Int32.TryParse 判成年份。</summary>
    static string? Year(string? date)
    {
        // Takes the first four characters only if all of them are digits: "2024-05-01" gives
        // "2024", while "202" and "20xx" give null.
        if (date == null || date.Length < 4) return null;
        var y = date[..4];
        return y.All(char.IsDigit) ? y : null;
    }

    /// <summary>一组值：每个都是可点的筛选条件。</summary>
    void AddInfoRow(StackPanel host, string label, List<string> values, string param)
    {
        // Blank values are dropped, and a list with nothing left adds no row at all.
        var shown = values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        if (shown.Count == 0) return;
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var value in shown)
        {
            // Each link captures its own value, so a click filters on that value under the param
            // key, with a caption taken from Explain.
            wrap.Children.Add(new MetaLink(value, () => _onFilter?.Invoke(value, Explain(param), new Dictionary<string, string> { [param] = value })) { Margin = new Thickness(0, 0, 10, 6) });
        }
        host.Children.Add(Row(label, wrap));
    }

    /// <summary>
    /// Maps the filter key to the caption passed along with the clicked value; unknown keys get the
    /// generic caption.
    /// </summary>
    static string Explain(string param) => param switch
    {
        "star" => L10nFns.L("主演的影片"),
        "director" => L10nFns.L("导演的影片"),
        "country" => L10nFns.L("地区的影片"),
        "tag" => L10nFns.L("类型的影片"),
        _ => L10nFns.L("的影片"),
    };

    void AddPlainRow(StackPanel host, string label, string? value)
    {
        // Null or empty values add no row, so missing metadata leaves no empty label behind.
        if (string.IsNullOrEmpty(value)) return;
        host.Children.Add(Row(label, new TextBlock { Text = value, FontSize = 13.5 }.Dyn(TextBlock.ForegroundProperty, "textDim")));
    }

    static Control Row(string label, Control content)
    {
        // The label column has a fixed width of LabelWidth and the value column takes the rest.
        // MinHeight keeps single-line rows at least InfoRowHeight tall.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"{LabelWidth},*"), MinHeight = InfoRowHeight };
        var l = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) }.Dyn(TextBlock.ForegroundProperty, "textFaint");
        Grid.SetColumn(l, 0);
        // A content margin with a positive left side is kept; any other margin is replaced by an
        // 8-unit gap from the label.
        content.Margin = content.Margin.Left > 0 ? content.Margin : new Thickness(8, 0, 0, 0);
        Grid.SetColumn(content, 1);
        grid.Children.Add(l); grid.Children.Add(content);
        return grid;
    }

    #endregion

    #region 简介

    Control IntroSection(ItemDetail d)
    {
        var panel = new StackPanel();
        // Html.Segments yields ordered (kind, text) pairs. For image segments the text is used as
        // the image URL; every other segment is shown as wrapped text.
        foreach (var (kind, text) in Html.Segments(d.Text))
        {
            if (kind == Html.SegmentKind.Image)
                panel.Children.Add(new AsyncImage { Url = text, Natural = true, CornerRadius = new CornerRadius(8),
                    HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 10) });
            else
                panel.Children.Add(new TextBlock { Text = text, FontSize = 14, LineHeight = 26.6, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textDim"));
        }
        // If segmentation yields nothing, a placeholder line keeps the boxed section from being
        // empty.
        if (panel.Children.Count == 0)
            panel.Children.Add(new TextBlock { Text = L10nFns.L("暂无剧情简介"), FontSize = 13.5 }.Dyn(TextBlock.ForegroundProperty, "textFaint"));

        return Section(L10nFns.L("剧情简介"), new Border
        {
            Padding = new Thickness(22, 20), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1), Child = panel,
        }.Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "border"));
    }

    #endregion

    #region 播放列表

    Control PlaySection(ItemDetail d)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        // Captions and the title passed to _onPlay carry episode numbers only when there is more
        // than one entry. A single entry gets a plain play caption and passes the title alone.
        foreach (var entry in d.PlayList)
        {
            var btn = new Button
            {
                Content = new TextBlock { Text = d.PlayList.Count > 1 ? L10nFns.L($"第 {entry.Episode} 集") : L10nFns.L("播放"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center },
                MinWidth = 92, Padding = new Thickness(10, 7), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Cursor = new Cursor(StandardCursorType.Hand),
            };
            btn.Dyn(Button.BackgroundProperty, "surface2");
            btn.Dyn(Button.BorderBrushProperty, "border");
            btn.Dyn(Button.ForegroundProperty, "text");
            btn.Click += (_, _) => _onPlay?.Invoke(entry, d.PlayList.Count > 1 ? L10nFns.L($"{d.Title} 第{entry.Episode}集") : d.Title);
            wrap.Children.Add(btn);
        }
        return Section(L10nFns.L("播放列表"), wrap);
    }

    #endregion

    #region 猜你感兴趣

    Control InterestedSection(ItemDetail d)
    {
        // Related items go into a PosterGrid, which receives _onSelect for selection.
        var grid = new PosterGrid(d.Interested, null, _onSelect);
        return Section(L10nFns.L("猜你感兴趣"), grid);
    }

    #endregion

    #region 通用区块
    /// <summary>
    /// Shared layout of a heading over a body, used by the intro, play list and related sections;
    /// the share and torrent sections build their own headers.
    /// </summary>
    static Control Section(string title, Control body)
    {
        var box = new StackPanel { Spacing = 10 };
        box.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold }.Dyn(TextBlock.ForegroundProperty, "text"));
        box.Children.Add(body);
        return box;
    }
    #endregion

    #region 网盘资源

    Control PanSection(ItemDetail d)
    {
        // _panList must exist before RenderPan runs, because RenderPan does nothing while it is
        // null.
        _panList = new StackPanel { Spacing = 10 };
        RenderPan(d);

        var title = new TextBlock { Text = L10nFns.L("网盘资源"), FontSize = 17, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "text");
        // The count text is empty when there are no shares; the empty-state note added below takes
        // its place.
        var count = new TextBlock { Text = d.Pan.Count > 0 ? d.Pan.Count.ToString() : "", FontSize = 12, Margin = new Thickness(8, 0, 0, 0), FontFamily = Avalonia.Media.FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace"), VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "textFaint");
        var toggle = new TextBlock { Text = L10nFns.L("我有资源"), FontSize = 12.5, Cursor = new Cursor(StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "accent");
        // 表单折叠只是隐藏，不从界面树里移除 —— 里面可能装着已经粘进去、还没提交的分享文案。
        _panFormBox = PanForm(d);
        // The form starts hidden. The toggle flips its visibility and swaps its own caption
        // between the open and collapse texts.
        _panFormBox.IsVisible = false;
        toggle.PointerPressed += (_, _) =>
        {
            if (_panFormBox == null) return;
            _panFormBox.IsVisible = !_panFormBox.IsVisible;
            toggle.Text = _panFormBox.IsVisible ? L10nFns.L("收起") : L10nFns.L("我有资源");
        };
        // Three columns: the title and count fit their content, and the star column pushes the
        // toggle to the right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(title, 0); Grid.SetColumn(count, 1); Grid.SetColumn(toggle, 2);
        header.Children.Add(title); header.Children.Add(count); header.Children.Add(toggle);

        var box = new StackPanel { Spacing = 10 };
        box.Children.Add(header);
        box.Children.Add(_panFormBox);
        // The empty-state note is decided when the section is built; later RenderPan calls refill
        // only _panList.
        if (d.Pan.Count == 0)
            box.Children.Add(new TextBlock { Text = L10nFns.L("还没有网友分享网盘资源。你手上要是有，点右上角「我有资源」投一条 —— 所有人都能免费取用。"), FontSize = 13, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textFaint"));
        box.Children.Add(_panList);
        return box;
    }

    /// <summary>
    /// Rebuilds only the share cards from d.Pan. Each card gets a callback that reruns LoadAsync,
    /// which rebuilds the whole page rather than just this list.
    /// </summary>
    void RenderPan(ItemDetail d)
    {
        if (_panList == null) return;
        _panList.Children.Clear();
        foreach (var r in d.Pan)
            _panList.Children.Add(new PanCard(d.Did, r, async () => await LoadAsync()));
    }

    Border PanForm(ItemDetail d)
    {
        var box = new StackPanel { Spacing = 8 };
        // Login state is checked once, when the form is built. A signed-out user gets only a
        // notice and no inputs.
        if (!AuthStore.Shared.IsLoggedIn)
        {
            box.Children.Add(new TextBlock { Text = L10nFns.L("投稿需要先登录；看资源不用登录。"), FontSize = 12, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textDim"));
        }
        else
        {
            // Joins the names of the supported services from d.PanTypes with the Chinese
            // enumeration comma.
            var services = string.Join("、", d.PanTypes.Select(t => t.Name));
            box.Children.Add(new TextBlock { Text = L10nFns.L("支持 " + services + "。把整段分享文案粘进来就行 —— 网盘、提取码、规格、大小会自动提取；一次可以粘多条。集数、中字、备注想写就写。"), FontSize = 12, TextWrapping = TextWrapping.Wrap }.Dyn(TextBlock.ForegroundProperty, "textDim"));

            var text = new TextBox
            {
                AcceptsReturn = true, Height = 68, FontSize = 12.5,
                PlaceholderText = L10nFns.L("《片名》2024 4K HDR 内封中字\n链接：https://pan.quark.cn/s/xxxxxxxx 提取码：1a2b"),
            };
            var quality = new TextBox { PlaceholderText = L10nFns.L("规格(留空自动提取)"), FontSize = 12.5, Width = 170 };
            var episode = new TextBox { PlaceholderText = L10nFns.L("集数(选填)"), FontSize = 12.5, Width = 170 };
            var sub = new CheckBox { Content = L10nFns.L("含中文字幕"), FontSize = 12 };
            var remark = new TextBox { PlaceholderText = L10nFns.L("备注说明(选填，不能放网址)"), FontSize = 12.5 };
            var message = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            var results = new StackPanel { Spacing = 3 };
            var submit = new Button
            {
                Content = new TextBlock { Text = L10nFns.L("提交"), FontSize = 12.5 },
                Padding = new Thickness(18, 5), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            submit.Dyn(Button.BackgroundProperty, "accentDim");
            submit.Dyn(Button.BorderBrushProperty, "accent");
            submit.Dyn(Button.ForegroundProperty, "accent");
            submit.Click += async (_, _) =>
            {
                // Null text counts as empty, and input that is only whitespace is rejected before
                // any request is made.
                var link = (text.Text ?? "").Trim();
                if (link.Length == 0) { message.Text = L10nFns.L("请先粘贴分享链接"); message.Dyn(TextBlock.ForegroundProperty, "error"); return; }
                // The button is disabled and relabelled for the whole request; the finally block
                // restores both whether the call succeeds or throws, so clicks during the request
                // are ignored.
                submit.IsEnabled = false; if (submit.Content is TextBlock busy) busy.Text = L10nFns.L("提交中…");
                message.Text = ""; results.Children.Clear();
                try
                {
                    // Quality, episode and remark are sent as empty strings when left blank, and
                    // the checkbox counts only when it is explicitly checked.
                    var (msg, r) = await ApiClient.Shared.PanSubmitAsync(d.Did, link, quality.Text ?? "", episode.Text ?? "", sub.IsChecked == true, remark.Text ?? "");
                    message.Text = msg;
                    // The server message is shown in the accent colour only if at least one share
                    // was added; otherwise it uses the error colour.
                    message.Dyn(TextBlock.ForegroundProperty, r.Added > 0 ? "accent" : "error");
                    // Adds one line per submitted item, with a tick or cross, its message and its
                    // URL.
                    foreach (var it in r.Items)
                        results.Children.Add(new TextBlock { Text = (it.Ok ? "✓ " : "✗ ") + it.Msg + "  " + it.Url, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis }.Dyn(TextBlock.ForegroundProperty, it.Ok ? "accent" : "error"));
                    // After at least one addition, the inputs are reset and the item is fetched
                    // again so RenderPan can redraw the list. The rest of the page, including the
                    // share count, stays as it was.
                    if (r.Added > 0) { text.Text = quality.Text = episode.Text = remark.Text = ""; sub.IsChecked = false; RenderPan((await ApiClient.Shared.GetAsync<ItemDetail>("api/item", new Dictionary<string, string> { ["did"] = d.Did })).Data); }
                }
                catch (Exception ex) { message.Text = ex.Message; message.Dyn(TextBlock.ForegroundProperty, "error"); }
                finally { submit.IsEnabled = true; if (submit.Content is TextBlock idle) idle.Text = L10nFns.L("提交"); }
            };

            var metaRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            metaRow.Children.Add(quality); metaRow.Children.Add(episode); metaRow.Children.Add(sub);
            var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            actionRow.Children.Add(submit); actionRow.Children.Add(message);
            box.Children.Add(text); box.Children.Add(metaRow); box.Children.Add(remark); box.Children.Add(actionRow); box.Children.Add(results);
        }
        return new Border { Padding = new Thickness(14, 12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = box }.Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "border");
    }

    #endregion

    #region 种子

    Control TorrentSection(ItemDetail d)
    {
        // _torrentList is assigned before RenderTorrents runs, because RenderTorrents adds no
        // cards while it is null.
        _torrentList = new StackPanel { Spacing = 10 };
        RenderTorrents(d);

        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*") };
        var title = new TextBlock { Text = L10nFns.L("种子信息"), FontSize = 17, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "text");
        Grid.SetColumn(title, 0); titleRow.Children.Add(title);

        var sortButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, VerticalAlignment = VerticalAlignment.Center };
        // Each sort button registers itself in _sortButtons as it is built.
        sortButtons.Children.Add(SortButton(L10nFns.L("集数倒序"), TorrentSort.Episode));
        sortButtons.Children.Add(SortButton(L10nFns.L("按大小排序"), TorrentSort.Size));
        sortButtons.Children.Add(SortButton(L10nFns.L("按日期排序"), TorrentSort.Date));

        var sortRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // ResBar returns null when there are no torrents, which leaves the star column of the sort
        // row empty.
        var resBar = ResBar(d);
        if (resBar != null) { Grid.SetColumn(resBar, 0); sortRow.Children.Add(resBar); }
        Grid.SetColumn(sortButtons, 1); sortRow.Children.Add(sortButtons);

        var box = new StackPanel { Spacing = 10 };
        box.Children.Add(titleRow); box.Children.Add(sortRow); box.Children.Add(_torrentList);
        return box;
    }

    /// <summary>按分辨率归类。</summary>
    public static string TorrentRes(string? name)
    {
        // Checks from the highest resolution down, so a name containing both "2160p" and "1080p"
        // counts as 4K. The lookarounds require 4k or uhd to stand alone: "movie.uhd.mkv" matches
        // but "4kb" does not. Anything unrecognised goes to the "" bucket.
        var v = (name ?? "").ToLowerInvariant();
        if (v.Contains("2160p") || Regex.IsMatch(v, @"(?<![a-z0-9])(4k|uhd)(?![a-z0-9])")) return "4k";
        if (v.Contains("1080p")) return "1080";
        if (v.Contains("720p")) return "720";
        return "";
    }

    static Dictionary<string, int> ResCounts(ItemDetail d)
    {
        // All four keys are seeded up front, so every TorrentRes result can be incremented and
        // looked up without checking for a missing key.
        var counts = new Dictionary<string, int> { ["4k"] = 0, ["1080"] = 0, ["720"] = 0, [""] = 0 };
        foreach (var t in d.Torrents) counts[TorrentRes(t.Name)]++;
        return counts;
    }

    /// <summary>当前实际生效的筛选：槽位里按的那档如果一个都没有，就当「全部」。</summary>
    string EffectiveRes(ItemDetail d)
    {
        // A null saved choice is treated as "", which means all.
        var res = AppSettings.Shared.TorrentRes ?? "";
        // A saved choice is dropped when this item has no torrent of that class. With "4k" saved
        // and only 1080p torrents, the effective filter is "" and every torrent is shown, while
        // the saved setting itself stays "4k".
        if (res != "" && !(ResCounts(d).TryGetValue(res, out var n) && n > 0)) return "";
        return res;
    }

    /// <summary>没有种子时不出现档位栏；只有本片混有多种分辨率时才列出各档，否则只有「全部」。</summary>
    Control? ResBar(ItemDetail d)
    {
        // The chips are cleared before the early return, so a page with no torrents keeps no old
        // chips.
        _resChips.Clear();
        var counts = ResCounts(d);
        if (d.Torrents.Count == 0) return null;
        // Mixed means at least two non-empty buckets. For example, two 1080p torrents and one
        // unrecognised torrent fill buckets 1080 and "", so the All chip and a 1080P chip appear;
        // with only 1080p torrents, just All appears.
        var mixed = counts.Values.Count(v => v > 0) >= 2 && d.Torrents.Count > counts[""];

        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        // The All chip always comes first and counts every torrent, including unrecognised ones.
        Chip("", L10nFns.L("全部"), d.Torrents.Count);
        if (mixed)
            foreach (var (key, label) in new[] { ("4k", "4K"), ("1080", "1080P"), ("720", "720P") })
                if (counts[key] > 0) Chip(key, label, counts[key]);
        // Styling runs once the chips exist, so the effective choice is highlighted from the
        // start.
        UpdateResChips(d);
        return row;

        void Chip(string key, string label, int count)
        {
            var text = new TextBlock { Text = label, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            var num = new TextBlock { Text = count.ToString(), FontSize = 11, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var box = new Border { CornerRadius = new CornerRadius(999), BorderThickness = new Thickness(1), Padding = new Thickness(12, 4), Margin = new Thickness(0, 0, 8, 0), Cursor = new Cursor(StandardCursorType.Hand) };
            box.Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { text, num } };
            box.PointerPressed += (_, _) =>
            {
                // A chip click stores its key in the shared settings and saves it. The choice
                // therefore carries over to other items, where EffectiveRes checks it against
                // their own counts.
                AppSettings.Shared.TorrentRes = key;
                AppSettings.Shared.Save();
                UpdateResChips(d);
                RenderTorrents(d);
            };
            // Indexing by key overwrites an earlier entry rather than throwing if the same key is
            // registered twice.
            _resChips[key] = (box, text, num);
            row.Children.Add(box);
        }
    }

    void UpdateResChips(ItemDetail d)
    {
        var res = EffectiveRes(d);
        // Only the chip equal to EffectiveRes is highlighted; when the saved choice has no
        // torrents here, that is the All chip.
        foreach (var (key, (box, text, num)) in _resChips)
        {
            var on = key == res;
            box.Dyn(Border.BorderBrushProperty, on ? "accent" : "border");
            // The off state sets the background directly to transparent rather than through Dyn.
            if (on) box.Dyn(Border.BackgroundProperty, "accentDim"); else box.Background = Brushes.Transparent;
            text.FontWeight = on ? FontWeight.SemiBold : FontWeight.Normal;
            text.Dyn(TextBlock.ForegroundProperty, on ? "accent" : "textDim");
            num.Dyn(TextBlock.ForegroundProperty, on ? "accent" : "textFaint");
        }
    }

    // 「种子信息」本身不是按钮：只有右侧三个条件是可点的排序条件。
    // 未选中时箭头朝右，选中时朝下；大小和日期改成顺序时箭头朝上。
    readonly Dictionary<TorrentSort, (TextBlock Text, Control Arrow)> _sortButtons = new();

    Control SortButton(string text, TorrentSort mode)
    {
        var label = new TextBlock { Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "textFaint");
        // The arrow starts rotated by -90 degrees, which is the same angle UpdateSortButtons gives
        // an unselected button.
        var arrow = new TextBlock
        {
            Text = "▾", FontSize = 10, Width = 16, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new RotateTransform(-90),
        }.Dyn(TextBlock.ForegroundProperty, "textFaint");
        // Registration lets UpdateSortButtons restyle every button from the current mode.
        _sortButtons[mode] = (label, arrow);
        var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        box.Cursor = new Cursor(StandardCursorType.Hand);
        box.Children.Add(label);
        box.Children.Add(arrow);
        box.PointerPressed += (_, _) => ToggleSort(mode);
        return box;
    }

    void ToggleSort(TorrentSort mode)
    {
        // 集数：再点一次取消排序。大小和日期：第一次点从大到小/新到旧，再点同一项反向。
        if (mode == TorrentSort.Episode)
        {
            // Clicking Episode twice turns sorting off; episode order is always descending.
            _sortMode = _sortMode == TorrentSort.Episode ? null : TorrentSort.Episode;
            _ascending = false;
        }
        else if (mode == TorrentSort.Size || mode == TorrentSort.Date)
        {
            // Size and Date flip direction only on a repeat click. The first click on Size gives
            // descending, the next ascending, then descending again; switching from Date to Size
            // starts at descending.
            _ascending = mode == _sortMode && !_ascending;
            _sortMode = mode;
        }
        UpdateSortButtons();
        // Rebuilds only the torrent list, using the stored _detail.
        if (_detail != null) RenderTorrents(_detail);
    }

    void UpdateSortButtons()
    {
        foreach (var (mode, (text, arrow)) in _sortButtons)
        {
            var selected = _sortMode == mode;
            text.FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal;
            text.Dyn(TextBlock.ForegroundProperty, selected ? "accent" : "textFaint");
            arrow.Dyn(TextBlock.ForegroundProperty, selected ? "accent" : "textFaint");
            // Unselected arrows stay at -90 and the selected one points at 0; a selected Size or
            // Date in ascending order turns to 180.
            var rotation = !selected
                ? -90
                : ((mode == TorrentSort.Size || mode == TorrentSort.Date) && _ascending)
                    ? 180
                    : 0;
            arrow.RenderTransform = new RotateTransform(rotation);
        }
    }

    void RenderTorrents(ItemDetail d)
    {
        if (_torrentList == null) return;
        _torrentList.Children.Clear();
        // Filtering happens on the effective class while walking the already sorted list, so the
        // chosen order is kept within the filtered set.
        var res = EffectiveRes(d);
        foreach (var t in Sorted(d.Torrents))
            if (res == "" || TorrentRes(t.Name) == res)
                _torrentList.Children.Add(new TorrentCard(d.Did, t, _onDownload));
    }

    List<Torrent> Sorted(List<Torrent> torrents)
    {
        // Without a sort mode the list is returned as it is, in server order.
        if (_sortMode == null) return torrents;
        // Each torrent is paired with its original index, which is the final tie-break in every
        // comparer. Equal keys therefore keep server order even though List.Sort is not stable.
        var indexed = torrents.Select((t, i) => (t, i)).ToList();
        switch (_sortMode)
        {
            case TorrentSort.Size:
                indexed.Sort((a, b) =>
                {
                    var sa = ParseSize(a.t.Size);
                    var sb = ParseSize(b.t.Size);
                    // Sizes within half a byte of each other count as equal. Unparseable sizes
                    // become 0 and therefore come last in descending order.
                    if (Math.Abs(sa - sb) > 0.5) return _ascending ? sa.CompareTo(sb) : sb.CompareTo(sa);
                    return a.i.CompareTo(b.i);
                });
                break;
            case TorrentSort.Date:
                indexed.Sort((a, b) =>
                {
                    // Dates are compared as ordinal strings, with null treated as empty; this
                    // matches chronological order for zero-padded, year-first text such as
                    // yyyy-MM-dd.
                    var d = string.CompareOrdinal(a.t.Date ?? "", b.t.Date ?? "");
                    if (d != 0) return _ascending ? d : -d;
                    return a.i.CompareTo(b.i);
                });
                break;
            case TorrentSort.Episode:
                // 按文本比较会把「第 2 集」排到「第 13 集」前面；这里解析成整数按集数倒序。
                indexed.Sort((a, b) =>
                {
                    var (kindA, epA) = ParseEpisode(a.t.Name);
                    var (kindB, epB) = ParseEpisode(b.t.Name);
                    if (kindA != kindB) return kindB.CompareTo(kindA);   // 全集/范围在前
                    if (epA != epB) return epB.CompareTo(epA);            // 集号大的在前
                    return a.i.CompareTo(b.i);
                });
                break;
        }
        return indexed.Select(p => p.t).ToList();
    }

    public static double ParseSize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // Takes the first number followed by a unit, ignoring case. "1.5 GB" gives 1.5 ×
        // 1073741824 = 1610612736, a bare "B" unit counts as 1, and text with no match or an
        // unparseable number gives 0.
        var m = Regex.Match(text, @"([\d.]+)\s*([KMGT]?B)", RegexOptions.IgnoreCase);
        if (!m.Success) return 0;
        if (!double.TryParse(m.Groups[1].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)) return 0;
        var unit = m.Groups[2].Value.ToUpperInvariant() switch { "KB" => 1024.0, "MB" => 1048576.0, "GB" => 1073741824.0, "TB" => 1099511627776.0, _ => 1.0 };
        return n * unit;
    }

    /// <summary>返回 (类别, 集号)：类别越大越靠前 —— 2 全集 &gt; 1 范围 &gt; 0 单集。</summary>
    public static (int Kind, int Episode) ParseEpisode(string? title)
    {
        // Whole-season markers are tried first, so "全20集" returns (2, 20) even if the text also
        // contains a 第…集 marker.
        title ??= "";
        var f = Regex.Match(title, @"全\s*(\d+)\s*集");      // 全20集
        if (f.Success) return (2, int.Parse(f.Groups[1].Value));
        var r = Regex.Match(title, @"第\s*(\d+)\s*(?:[-–—~～]\s*(\d+)\s*)?集"); // 第6-12集 / 第5集
        if (r.Success)
        {
            // A range is ranked by its upper end, "第6-12集" gives (1, 12); a single "第5集" gives (0, 5).
            var hi = r.Groups[2].Success ? r.Groups[2].Value : r.Groups[1].Value;
            return (r.Groups[2].Success ? 1 : 0, int.Parse(hi));
        }
        // No marker yields (0, -1), which ranks with single episodes but below any real episode
        // number in descending order.
        return (0, -1);
    }

    #endregion
}
