/*
 * Fetches today's download ranking from the shared API client and shows it as numbered rows under
 * a section header. Until the fetch finishes, a loading placeholder is shown. The result is an
 * empty-state message, the ranked list, or an error view. The constructor only builds the
 * placeholder, so the owner must call LoadAsync to fetch anything.
 */
using GalmeZo.Models;
using GalmeZo.Network;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace GalmeZo.Views;

public sealed class RankingView : UserControl
{
    /// <summary>
    /// Passed unchanged to every RankRow built in LoadAsync.
    /// </summary>
    private readonly Action<string> _onSelect;
    private readonly ContentControl _body = new();

    public RankingView(Action<string> onSelect)
    {
        _onSelect = onSelect;
        _body.Content = Ui.Loading("加载中…");
        Content = _body;
    }

    public async Task LoadAsync()
    {
        try
        {
            (var items, _) = await ApiClient.Shared.RankingAsync();
            if (items.Count == 0)
            {
                _body.Content = Ui.Empty(L10nFns.L("今日暂无下载数据"));
                return;
            }
            var list = new StackPanel { Spacing = 0 };
            // Ranks are one-based: the item at index 0 is shown as rank 1.
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                var row = new RankRow(index + 1, item.Title, item.Count, item.Did, _onSelect) { Margin = new Thickness(0, 0, 0, 2) };
                list.Children.Add(row);
            }
            _body.Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new StackPanel
                {
                    Spacing = 12, Margin = new Thickness(22), MaxWidth = 760,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children = { Ui.SectionHeader(L10nFns.L("今日下载排行榜")), list },
                },
            };
        }
        catch (Exception exception) { _body.Content = Ui.Error(exception.Message, () => { _ = LoadAsync(); }); }
    }
}
