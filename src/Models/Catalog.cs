using System.Globalization;
using System.Text.Json.Serialization;

namespace GalmeZo.Models;

/// <summary>片单里的一部影片：搜索、筛选、Top250、首页区块和“感兴趣”共用。</summary>
public sealed class Item {
    public string Did { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Image { get; set; }
    public string? Score { get; set; }
    [JsonIgnore] public double? ScoreValue =>
        double.TryParse(Score, NumberStyles.Any, CultureInfo.InvariantCulture, out var s) ? s : null;
    [JsonPropertyName("char_date")] public string? CharDate { get; set; }
    public int? Rank { get; set; }
    public string? Year { get; set; }
    public string Badge { get; set; } = "";
    public int TorrentCount { get; set; }
}

public sealed class NavItem {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public int NewCount { get; set; }
    public bool External { get; set; }
    public string? Url { get; set; }
}

public sealed class Tag {
    public string Name { get; set; } = "";
}

public sealed class Choice {
    public int Value { get; set; }
    public string Label { get; set; } = "";
}

public sealed class FilterOptions {
    public List<Choice> Country { get; set; } = new();
    public List<Choice> Year { get; set; } = new();
    public List<string> Sort { get; set; } = new();
}

public sealed class HomeData {
    public List<HotItem> Hot { get; set; } = new();
    public List<Item> Follow { get; set; } = new();
    public List<Item> Erotica { get; set; } = new();
    public List<Item> Tv { get; set; } = new();
    public List<Item> New { get; set; } = new();
    public List<Item> List { get; set; } = new();
    public string? Date { get; set; }
    public int Year { get; set; }
}

public sealed class HotItem {
    public string Title { get; set; } = "";
    public int Count { get; set; }
    public string Did { get; set; } = "";
}

public sealed class RankItem {
    public string Title { get; set; } = "";
    public int Count { get; set; }
    public string Did { get; set; } = "";
}

/// <summary>搜索服务的一条联想结果；带 &lt;b&gt; 高亮的字段在 _formatted 里。</summary>
public sealed class SuggestItem {
    public string Did { get; set; } = "";
    public string? Year { get; set; }
    public string? Score { get; set; }
    public int Torrents { get; set; }
    [JsonPropertyName("_formatted")] public SuggestMarks Formatted { get; set; } = new();
    [JsonIgnore] public string TitleMarked => Formatted.Title;
    [JsonIgnore] public List<string> StarsMarked => Formatted.Stars;
}

public sealed class SuggestMarks {
    public string Title { get; set; } = "";
    public List<string> Stars { get; set; } = new();
}
