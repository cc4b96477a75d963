/*
 * Shared layout for list pages: a grid with an optional header and divider above a body that moves
 * from loading to empty, error or results. Subclasses supply FetchAsync and may override Explain
 * and EmptyText. LoadAsync fetches the current page, and Render builds an explanation line, a
 * poster grid and a pager whose callback changes the page and loads again. A result that arrives
 * after the page has changed is dropped. SearchView fills missing badges from the torrent count,
 * and Top250View forwards to the Top250 request.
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

namespace GalmeZo.Views;

/// <summary>
/// 豆瓣榜单类页面的公共骨架：加载中 → 空 / 错 → 海报网格 + 分页。
/// </summary>
public abstract class GridPage : UserControl
{
    protected readonly Action<string> OnSelect;
    /// <summary>页面标题区。</summary>
    private readonly StackPanel _headerWrap;
    private readonly Border _divider;
    private readonly ContentControl _body = new();
    /// <summary>
    /// Current page, starting at 1. ReloadAsync and the pager callback change it, and LoadAsync
    /// compares against it to spot stale responses.
    /// </summary>
    private int _page = 1;

    protected GridPage(Action<string> onSelect)
    {
        OnSelect = onSelect;

        _headerWrap = new StackPanel { Margin = new Thickness(22, 16, 22, 10), IsVisible = false };
        _divider = new Border { Height = 1, IsVisible = false }.Dyn(Border.BackgroundProperty, "border");

        // The header and divider rows size to their content and the body takes the remaining
        // height. The header and divider stay hidden until SetHeader is called.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        Grid.SetRow(_headerWrap, 0);
        Grid.SetRow(_divider, 1);
        Grid.SetRow(_body, 2);
        root.Children.Add(_headerWrap);
        root.Children.Add(_divider);
        root.Children.Add(_body);
        Content = root;
        _body.Content = Ui.Loading("加载中…");
    }

    /// <summary>设置页面头：显示在结果网格上方，一条横线与结果区分隔。</summary>
    protected void SetHeader(Control header)
    {
        _headerWrap.Children.Clear();
        _headerWrap.Children.Add(header);
        _headerWrap.IsVisible = true;
        _divider.IsVisible = true;
    }

    /// <summary>结果上方的说明行；<c>null</c> 表示没有说明。</summary>
    protected virtual (string Key, string Tail)? Explain => null;

    /// <summary>没有结果时显示的文字。</summary>
    protected virtual string EmptyText => L10nFns.L("没有找到相关内容");

    protected abstract Task<(List<Item>, Meta?)> FetchAsync(int page);

    /// <summary>返回到第一页并载入。</summary>
    public Task ReloadAsync()
    {
        _page = 1;
        return LoadAsync();
    }

    public async Task LoadAsync()
    {
        // The page is captured before the await so the response can be matched against _page when
        // it arrives.
        var requested = _page;
        _body.Content = Ui.Loading("加载中…");
        try
        {
            var (items, meta) = await FetchAsync(requested);
            // If the pager moved to another page during the fetch, this older result is discarded
            // so it cannot overwrite the newer page's loading state or results.
            if (requested != _page) return;
            Render(items, meta);
        }
        catch (Exception e)
        {
            if (requested != _page) return;
            // Retry calls LoadAsync again with whatever _page holds at that moment; the returned
            // task is not awaited.
            _body.Content = Ui.Error(e.Message, () => { _ = LoadAsync(); });
        }
    }

    private void Render(List<Item> items, Meta? meta)
    {
        if (items.Count == 0)
        {
            _body.Content = Ui.Empty(EmptyText);
            return;
        }

        var column = new StackPanel { Spacing = 14, Margin = new Thickness(22) };
        // With an empty key only the tail is shown, and without the leading space. Key "abc" and
        // tail "x" show as an accent "abc" followed by a dim " x".
        if (Explain is (var key, var rest))
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            if (key.Length > 0)
            {
                head.Children.Add(new TextBlock { Text = key, FontSize = 13.5, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }
                    .Dyn(TextBlock.ForegroundProperty, "accent"));
            }
            head.Children.Add(new TextBlock { Text = (key.Length > 0 ? " " : "") + rest, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center }
                .Dyn(TextBlock.ForegroundProperty, "textDim"));
            column.Children.Add(head);
        }
        column.Children.Add(new PosterGrid(items, null, OnSelect));
        // Choosing a page stores it before reloading, because LoadAsync reads _page.
        column.Children.Add(new Pager(meta, _page, page =>
        {
            _page = page;
            _ = LoadAsync();
        }));
        _body.Content = new ScrollViewer { Content = column, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }
}

/// <summary>搜索结果；没有资源的条目标注为无种。</summary>
public sealed class SearchView : GridPage
{
    private readonly string _query;

    public SearchView(string query, Action<string> onSelect) : base(onSelect) => _query = query;

    protected override (string Key, string Tail)? Explain => (_query, L10nFns.L("的搜索结果"));

    protected override string EmptyText => L10nFns.L("没有找到「" + _query + "」相关的资源");

    protected override async Task<(List<Item>, Meta?)> FetchAsync(int page)
    {
        var (items, meta) = await ApiClient.Shared.SearchAsync(_query, page);
        // Items are changed in place and a badge that is already set is kept. Otherwise a count of
        // 3 gives the count label followed by "3", and a count of 0 gives the no-torrent label.
        foreach (var i in items)
            if (i.Badge.Length == 0) i.Badge = i.TorrentCount > 0 ? L10nFns.L("资源数量:") + i.TorrentCount : L10nFns.L("无种");
        return (items, meta);
    }
}

/// <summary>豆瓣电影 Top250 榜单。</summary>
public sealed class Top250View : GridPage
{
    public Top250View(Action<string> onSelect) : base(onSelect) { }

    protected override (string Key, string Tail)? Explain => (L10nFns.L("豆瓣电影 Top250"), L10nFns.L("—— 站内已收录资源可直接下载或在线播放"));

    protected override string EmptyText => L10nFns.L("榜单暂时取不到");

    protected override async Task<(List<Item>, Meta?)> FetchAsync(int page)
        => await ApiClient.Shared.Top250Async(page);
}
