/*
 * Builds the browse page for one category. Filter options and the category's sub-tags are fetched
 * together, then turned into a header of chip rows and checkboxes. The inherited grid loads pages
 * through FetchAsync. The current selection lives in the private fields. Every chip or checkbox
 * change writes its field and calls Refresh, which rebuilds the whole header from those fields and
 * reloads, so the highlighted chips and the query come from the same state. StartAsync has to run
 * first, since it creates the header and the first load.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeZo.Controls;
using GalmeZo.Models;
using GalmeZo.Network;

namespace GalmeZo.Views;

/// <summary>
/// The search/category page: filter chips (type, area, year, sort, ...) on top of a
/// paginated grid.
/// </summary>
public sealed class BrowseView : GridPage
{
    private readonly NavItem _category;
    private FilterOptions? _options;
    private string? _tag;
    /// <summary>
    /// A value of zero for year or country means no filter, and FetchAsync leaves that key out. The
    /// sort index is sent even when it is zero.
    /// </summary>
    private int _yearIndex, _countryIndex, _sortIndex;
    private bool _onlyTorrent, _onlyPlayable;
    private List<Tag> _subTags = new();

    public BrowseView(NavItem category, Action<string> onSelect) : base(onSelect)
    {
        _category = category;
    }

    protected override string EmptyText => L10nFns.L("当前筛选条件下没有资源");

    public async Task StartAsync()
    {
        // Both loads have to finish before BuildHeader, because the header reads _options and
        // _subTags. Rows for data that did not load are simply left out.
        await Task.WhenAll(LoadOptionsAsync(), LoadSubTagsAsync());
        BuildHeader();
        await ReloadAsync();
    }

    protected override async Task<(List<Item>, Meta?)> FetchAsync(int page)
    {
        var query = new Dictionary<string, string> { ["column"] = _category.Name };
        if (_tag != null) query["tag"] = _tag;
        // For example, year 3, country 0 and sort 1 give the keys column, year=3 and sort=1, and
        // no countryID key.
        if (_yearIndex > 0) query["year"] = _yearIndex.ToString();
        if (_countryIndex > 0) query["countryID"] = _countryIndex.ToString();
        if (_onlyTorrent) query["isbt"] = "1";
        if (_onlyPlayable) query["isplay"] = "1";
        query["sort"] = _sortIndex.ToString();
        return await ApiClient.Shared.FilterAsync(query, page);
    }

    /// <summary>The filter-option list for this site, lightly refreshed in the background.</summary>
    private async Task LoadOptionsAsync()
    {
        // The cached options are read only when nothing is held yet. A fresh fetch then replaces
        // them, and if it throws, the cached copy stays.
        _options ??= await ApiClient.Shared.CachedFilterOptionsAsync();
        try { _options = (await ApiClient.Shared.FilterOptionsAsync()).Data; }
        catch { /* keep the cache */ }
    }

    /// <summary>The site's own second-level type chips for this column, if any.</summary>
    private async Task LoadSubTagsAsync()
    {
        // Only a numeric category id can have sub-tags. Any other id, or a failed fetch, gives an
        // empty list, so no type row is shown.
        if (!int.TryParse(_category.Id, out _))
        {
            _subTags = new();
            return;
        }
        try { _subTags = (await ApiClient.Shared.TagsAsync(_category.Id)).Data; }
        catch { _subTags = new(); }
    }

    private void BuildHeader()
    {
        var panel = new StackPanel { Spacing = 2 };
        if (_subTags.Count > 0)
        {
            var names = new List<string>();
            foreach (var tag in _subTags) names.Add(tag.Name);
            // The tag is picked by its name. The "all" chip passes null, which removes tag from
            // the query.
            panel.Children.Add(ChipRow(L10nFns.L("类型"), names, _tag, value => { _tag = value; Refresh(); }));
        }
        var options = _options;
        if (options != null)
        {
            panel.Children.Add(IndexRow(L10nFns.L("地区"), options.Country, _countryIndex, index => { _countryIndex = index; Refresh(); }));
            panel.Children.Add(IndexRow(L10nFns.L("年份"), options.Year, _yearIndex, index => { _yearIndex = index; Refresh(); }));

            var sorts = new List<string>();
            for (var i = 0; i < options.Sort.Count; i++) sorts.Add(options.Sort[i]);
            var sortRow = new WrapPanel { Orientation = Orientation.Horizontal };
            for (var i = 0; i < sorts.Count; i++)
            {
                // Each lambda needs its own copy of the index. A C# for-loop variable is shared
                // across iterations, so capturing i directly would give every chip the final
                // count.
                var index = i;
                sortRow.Children.Add(Ui.Chip(sorts[i], _sortIndex == index, () => { _sortIndex = index; Refresh(); }));
            }
            panel.Children.Add(Row(L10nFns.L("排序"), sortRow));
        }

        var toggles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(0, 6, 0, 0) };
        toggles.Children.Add(Toggle(L10nFns.L("只看有种"), _onlyTorrent, on => { _onlyTorrent = on; Refresh(); }));
        toggles.Children.Add(Toggle(L10nFns.L("只看可在线播放"), _onlyPlayable, on => { _onlyPlayable = on; Refresh(); }));
        // The empty label keeps the toggles in the content column, lined up with the chips above.
        panel.Children.Add(Row("", toggles));

        SetHeader(panel);
    }

    private void Refresh()
    {
        // The header is rebuilt before reloading, so the chip just clicked shows as selected.
        BuildHeader();
        // The reload is not awaited, so the click handler returns at once.
        _ = ReloadAsync();
    }

    // ---- small control factories ----

    private static Control ChipRow(string label, List<string> items, string? selected, Action<string?> onPick)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        // The "all" chip is selected only when no tag is set.
        row.Children.Add(Ui.Chip(L10nFns.L("全部"), selected == null, () => onPick(null)));
        foreach (var item in items)
        {
            row.Children.Add(Ui.Chip(item, selected == item, () => onPick(item)));
        }
        return Row(label, row);
    }

    private static Control IndexRow(string label, List<Choice> choices, int selected, Action<int> onPick)
    {
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var choice in choices)
        {
            var value = choice.Value;
            // The selection matches on Choice.Value, not on the chip's position, so the stored
            // index is whatever value the server assigned.
            row.Children.Add(Ui.Chip(choice.Label, selected == value, () => onPick(value)));
        }
        return Row(label, row);
    }

    private static Control Row(string label, Control content)
    {
        // The label column is a fixed 46 units wide and the content takes the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("46,*") };
        var title = new TextBlock { Text = label, FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0), VerticalAlignment = VerticalAlignment.Top }
            .Dyn(TextBlock.ForegroundProperty, "textFaint");
        Grid.SetColumn(title, 0);
        Grid.SetColumn(content, 1);
        grid.Children.Add(title);
        grid.Children.Add(content);
        return grid;
    }

    private static Control Toggle(string label, bool value, Action<bool> onChange)
    {
        var check = new CheckBox
        {
            IsChecked = value,
            Content = new TextBlock { Text = label, FontSize = 12.5 }.Dyn(TextBlock.ForegroundProperty, "textDim"),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        check.IsCheckedChanged += (_, _) =>
        {
            // Null (indeterminate) states and values equal to the state the box was built with are
            // ignored, so onChange fires only on a real change.
            if (check.IsChecked is { } on && on != value) onChange(on);
        };
        return check;
    }
}
