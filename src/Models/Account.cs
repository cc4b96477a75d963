using System.Text.Json.Serialization;

namespace GalmeZo.Models;

public sealed class User {
    public string? Uid { get; set; }
    public string? Nickname { get; set; }
    public string? Photo { get; set; }
    public int Gold { get; set; }
    /// <summary>会员到期时间（Unix 秒）；大于 0 表示开通过。</summary>
    public long VipExpired { get; set; }
    [JsonIgnore] public bool IsVip => VipExpired > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

public sealed class LoginResult {
    public string Token { get; set; } = "";
    public User? User { get; set; }
}

public sealed class WebCookie {
    public List<WebCookieItem> Items { get; set; } = new();
    public string Domain { get; set; } = "";
    public long Expires { get; set; }
}

public sealed class WebCookieItem {
    public string Name { get; set; } = "";
    public string? Value { get; set; }
}

public sealed class SignStatus {
    public bool Signed { get; set; }
    public int Days { get; set; }
}

public sealed class SignResult {
    public int Gold { get; set; }
}

/// <summary>BT 币流水；Change 为带符号的变动值。</summary>
public sealed class GoldLog {
    public string TypeName { get; set; } = "";
    public int Change { get; set; }
    public int Balance { get; set; }
    public string Explain { get; set; } = "";
    public long Created { get; set; }
    [JsonIgnore] public bool IsIncome => Change >= 0;
    [JsonIgnore] public string Sign => IsIncome ? "+" : "-";
    [JsonIgnore] public int Gold => Math.Abs(Change);
}

public sealed class WatchingItem {
    public string Did { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Image { get; set; }
    public int Episode { get; set; }
    public int Pos { get; set; }
    public int Duration { get; set; }
    public double? Percent { get; set; }
    public PlayEntry PlayEntry { get; set; } = new();
}

public sealed class UnreadCount {
    public int Total { get; set; }
}

public sealed class ExchangeResult {
    public long VipExpired { get; set; }
    public int Gold { get; set; }
}

public sealed class PhotoResult {
    public string PhotoUrl { get; set; } = "";
}

public sealed class UpdateInfo {
    public bool HasUpdate { get; set; }
    public string Version { get; set; } = "";
    public int Build { get; set; }
    public long Size { get; set; }
    public string? Notes { get; set; }
    public string? Published { get; set; }
    public string Url { get; set; } = "";
    public bool Force { get; set; }
}
