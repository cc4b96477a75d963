/*
 * Home page that stacks a ranked hot list and several poster sections in a vertical scrolling
 * panel. LoadAsync can first render a cached copy, then always requests fresh data and renders it
 * over the top. A failure shows an error only when nothing has been rendered yet. Render clears
 * the panel and rebuilds every section, skipping empty ones. The hot list is a wrap panel of
 * RankRow controls whose widths are recomputed whenever the panel's bounds change, so that one to
 * five columns fill the width.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeZo.Models;
using GalmeZo.Network;

namespace GalmeZo.Views;

/// <summary>首页：热榜 + 各分块海报。</summary>
public sealed class HomeView : UserControl
{
    private readonly Action<string>? _onSelect;
    /// <summary>各分块依次排列的根面板，放在滚动视图里。</summary>
    private readonly StackPanel _root;
    /// <summary>
    /// Last data passed to Render, cached or fresh. It stays null until the first render, and
    /// LoadAsync uses that to decide whether to show an error.
    /// </summary>
    private HomeData? _data;

    public HomeView(Action<string>? onSelect = null)
    {
        _onSelect = onSelect;
        _root = new StackPanel { Spacing = 28, Margin = new Thickness(22) };
        Content = new ScrollViewer { Content = _root, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // The panel shows a loading line until LoadAsync renders something.
        ShowLoading();
    }

    private void ShowLoading()
    {
        _root.Children.Clear();
        _root.Children.Add(new TextBlock { Text = L10nFns.L("加载中…"), FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 120, 0, 0) }
            .Dyn(TextBlock.ForegroundProperty, "textDim"));
    }

    /// <summary>加载首页数据；静默刷新时不先显示缓存，已有数据时也不显示错误占位。</summary>
    public async Task LoadAsync(bool silent = false)
    {
        // 先用本地上次的结果垫底，网络回来再覆盖（静默刷新不走这里）
        if (!silent && await ApiClient.Shared.CachedHomeAsync() is { } cached) Render(cached);
        // The network request runs whether or not the cache was shown. A cached render has already
        // set _data, so a failure here leaves that content visible.
        try
        {
            var (data, _) = await ApiClient.Shared.HomeAsync();
            Render(data);
        }
        catch (Exception e)
        {
            if (_data == null) ShowError(e.Message);
        }
    }

    private void ShowError(string message)
    {
        _root.Children.Clear();
        _root.Children.Add(new TextBlock { Text = L10nFns.L("加载失败：") + message, FontSize = 14, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 120, 0, 0) }
            .Dyn(TextBlock.ForegroundProperty, "error"));
    }

    private void Render(HomeData data)
    {
        _data = data;
        // Each render starts from an empty panel, so repeated loads replace the sections instead
        // of appending to them.
        _root.Children.Clear();

        if (data.Hot.Count > 0)
        {
            _root.Children.Add(HotBlock(data.Hot)); // HotBlock 自管标题，不经 AddBlock
        }
        AddBlock(L10nFns.L("热门关注"), data.Follow, data.Date);
        AddBlock(L10nFns.L("人间情暖"), data.Erotica, data.Date);
        AddBlock(L10nFns.L("狂热追剧"), data.Tv, data.Date);
        // The year is joined into the text before it goes to L, which finds it under "{0}年最新".
        AddBlock(L10nFns.L(data.Year + "年最新"), data.New, data.Date);
        AddBlock(L10nFns.L("最近更新"), data.List, data.Date);
    }

    private void AddBlock(string title, List<Item> items, string? today)
    {
        // A section with no items adds nothing, not even its header.
        if (items.Count == 0) return;
        var block = new StackPanel { Spacing = 12 };
        block.Children.Add(SectionHeader(title));
        block.Children.Add(new PosterGrid(items, today, _onSelect));
        _root.Children.Add(block);
    }

    private static Control SectionHeader(string title)
        => new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) }
            .Dyn(TextBlock.ForegroundProperty, "text");

    /// <summary>
    /// 今日热榜：按可用宽度排 1 到 5 列。
    /// 列数不能硬编码，否则在其他窗口大小下会溢出可视区。
    /// </summary>
    private Control HotBlock(List<HotItem> items)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < items.Count; i++)
            wrap.Children.Add(new RankRow(i + 1, items[i].Title, items[i].Count, items[i].Did, _onSelect));
        // 左/上对齐；右缘用 -24 抵消子项右边界，让最末列停在内容右缘
        wrap.Margin = new Thickness(0, 0, -24, 0);
        // Any change of the wrap panel's bounds, such as after a resize, runs the column
        // calculation again with the new width.
        wrap.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty) RebalanceColumns();
        };
        var block = new StackPanel { Spacing = 12 };
        block.Children.Add(SectionHeader(L10nFns.L("今日热榜")));
        block.Children.Add(wrap);
        return block;

        void RebalanceColumns()
        {
            // Example: a bounds width of 1000 gives avail 976. Then cols = (976 + 24) / 264,
            // truncated to 3, and w = floor((976 - 48) / 3) - 1 = 308. Each row then takes 308
            // plus its 24 right margin, 996 in total, which fits.
            var avail = wrap.Bounds.Width - 24; // 扣掉-24 负边距
            // Before the first layout the width is 0, so avail is negative and the rows keep their
            // natural width until real bounds arrive.
            if (avail <= 0) return;
            const double gap = 24;
            // Each column needs 264 units including the gap. A narrow panel still gets 1 column,
            // and a wide one stops at 5.
            var cols = Math.Clamp((int)((avail + gap) / (200 + gap + 40)), 1, 5);
            // 列宽下取整再减 1，避免舍入后总宽超出而换行
            var w = Math.Floor((avail - (cols - 1) * gap) / cols) - 1;
            foreach (var child in wrap.Children)
                if (child is RankRow r) r.Width = w;
        }
    }
}

/// <summary>热榜行（排名块 + 名称 + 热度）。</summary>
public sealed class RankRow : UserControl
{
    private readonly Border _row;
    private readonly TextBlock _title;

    public RankRow(int rank, string title, int heat, string did, Action<string>? onSelect)
    {
        Cursor = new Cursor(StandardCursorType.Hand);
        // The right margin of 24 equals the gap in the column calculation and is what the wrap
        // panel's -24 margin cancels.
        Margin = new Thickness(0, 0, 24, 6);

        // 前三名配色
        var (back, fore) = rank switch
        {
            1 => (Palette.Fixed(0xF5C518), Palette.Fixed(0x1A1200)),
            2 => (Palette.Fixed(0xC9D2DA), Palette.Fixed(0x14181C)),
            3 => (Palette.Fixed(0xD08A4F), Palette.Fixed(0x1A1200)),
            _ => (Colors.Transparent, Colors.Transparent),
        };
        var rankText = new TextBlock
        {
            Text = rank.ToString(), FontSize = 12, FontWeight = FontWeight.Bold,
            FontFamily = FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // Ranks 1 to 3 use fixed badge and number colours. Other ranks get a transparent badge and
        // the faint theme colour for the number.
        if (rank <= 3) rankText.Foreground = new SolidColorBrush(fore); else rankText.Dyn(TextBlock.ForegroundProperty, "textFaint");
        var badge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(back), Child = rankText };

        _title = new TextBlock { Text = title, FontSize = 13, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _title.Dyn(TextBlock.ForegroundProperty, "textDim");
        var heatText = new TextBlock { Text = $"{heat}℃", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right }.Dyn(TextBlock.ForegroundProperty, "textFaint");

        // The star column gives the title whatever width the badge and heat text leave, and the
        // single-line title is trimmed with an ellipsis when it does not fit.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(badge);
        grid.Children.Add(_title);
        grid.Children.Add(heatText);
        Grid.SetColumn(badge, 0);
        Grid.SetColumn(_title, 1);
        _title.Margin = new Thickness(10, 0, 4, 0);
        Grid.SetColumn(heatText, 2);

        _row = new Border { Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(8), Background = Brushes.Transparent, Child = grid };
        Content = _row;

        Ui.Hover(_row, "surface2");
        // The title switches to the brighter text colour while the pointer is over the row and
        // back when it leaves.
        PointerEntered += (_, _) => _title.Dyn(TextBlock.ForegroundProperty, "text");
        PointerExited += (_, _) => _title.Dyn(TextBlock.ForegroundProperty, "textDim");
        // A press passes this row's did to the handler. With no handler, no press handler is
        // attached.
        if (onSelect != null) PointerPressed += (_, _) => onSelect(did);
    }
}
