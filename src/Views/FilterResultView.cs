using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalmeZo.Controls;
using GalmeZo.Models;
using GalmeZo.Network;

namespace GalmeZo.Views;

/// <summary>One paginated page of items that a fixed filter query produced.</summary>
public sealed class FilterResultView : GridPage
{
    /// <summary>
    /// The query is held by reference and sent unchanged for every page, so the caller must not
    /// mutate it afterwards.
    /// </summary>
    private readonly Dictionary<string, string> _query;
    private readonly string _name;
    private readonly string _explain;

    public FilterResultView(string name, string explain, Dictionary<string, string> query, Action<string> onSelect)
        : base(onSelect)
    {
        _name = name;
        _explain = explain;
        _query = query;
    }

    protected override (string, string)? Explain => (_name, _explain);
    /// <summary>
    /// The name and explanation are joined before lookup, which finds the text under "没有找到{0}".
    /// </summary>
    protected override string EmptyText => L10nFns.L("没有找到" + _name + _explain);

    protected override async Task<(List<Item>, Meta?)> FetchAsync(int page)
    {
        return await ApiClient.Shared.FilterAsync(_query, page);
    }
}
