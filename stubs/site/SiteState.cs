// Stand-in for the GalmeZo film/torrent site (a local stand-in, not the real service): the records
// read from data.json and the in-memory state that the endpoints change.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Site;

public sealed class SiteData
{
    public List<NavRec> Nav { get; set; } = new();
    public FilterOptionsRec FilterOptions { get; set; } = new();
    public List<PanTypeRec> PanTypes { get; set; } = new();
    public List<TitleRec> Titles { get; set; } = new();
    public List<UserRec> Users { get; set; } = new();
    public List<PostRec> Posts { get; set; } = new();
    public UpdateRec Update { get; set; } = new();
}

public sealed class NavRec
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    public bool External { get; set; }
    public string? Url { get; set; }
    public List<string> Tags { get; set; } = new();
}

public sealed class ChoiceRec
{
    public int Value { get; set; }
    public string Label { get; set; } = "";
}

public sealed class FilterOptionsRec
{
    public List<ChoiceRec> Country { get; set; } = new();
    public List<ChoiceRec> Year { get; set; } = new();
    public List<string> Sort { get; set; } = new();
}

public sealed class PanTypeRec
{
    public string Pan { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Hosts { get; set; } = new();
}

public sealed class TitleRec
{
    public string Did { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Alias { get; set; }
    public string Column { get; set; } = "";
    public int Year { get; set; }
    public string? Showdate { get; set; }
    public List<string> Country { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public string Score { get; set; } = "0";
    public List<string> Stars { get; set; } = new();
    public List<string> Director { get; set; } = new();
    /// <summary>Days since the last update, counted back from today.</summary>
    public int Days { get; set; }
    public int Episodes { get; set; }
    public int Latest { get; set; }
    public int Play { get; set; }
    public int Heat { get; set; }
    public string Text { get; set; } = "";
    public List<TorrentRec> Torrents { get; set; } = new();
    public List<PanRec> Pans { get; set; } = new();
    public int Views;
    public double ScoreValue => double.TryParse(Score, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 0;
    public int Hot => Heat + Views;
}

public sealed class TorrentRec
{
    public string Name { get; set; } = "";
    public string Size { get; set; } = "";
    public int Days { get; set; }
    public int Price { get; set; }
    public int Heat { get; set; }
}

public sealed class PanRec
{
    public int Id { get; set; }
    public string Pan { get; set; } = "";
    public string Url { get; set; } = "";
    public string Code { get; set; } = "";
    public string Quality { get; set; } = "";
    public string Episode { get; set; } = "";
    public string SizeText { get; set; } = "";
    public string Remark { get; set; } = "";
    public bool HasSub { get; set; }
    public string Nickname { get; set; } = "";
    public string Created { get; set; } = "";
    public int ClickNum { get; set; }
    public int Status { get; set; } = 1;
    public string Owner { get; set; } = "";
    public HashSet<string> Reports = new();
}

public sealed class UserRec
{
    public string Uid { get; set; } = "";
    public string Account { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string? Photo { get; set; }
    public int Gold { get; set; }
    public long VipExpired { get; set; }
    public int SignDays { get; set; }
    public string? LastSign { get; set; }
    public List<GoldLogRec> GoldLog { get; set; } = new();
    public List<WatchRec> Watching { get; set; } = new();
    public List<NoticeRec> Notices { get; set; } = new();
    public List<BoardRec> Board { get; set; } = new();
    public bool IsVip => VipExpired > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

public sealed class GoldLogRec
{
    public string TypeName { get; set; } = "";
    public int Change { get; set; }
    public int Balance { get; set; }
    public string Explain { get; set; } = "";
    public long Created { get; set; }
    public int Ago { get; set; }
}

public sealed class WatchRec
{
    public string Did { get; set; } = "";
    public int Episode { get; set; }
    public int Pos { get; set; }
    public int Duration { get; set; }
}

public sealed class NoticeRec
{
    public string? Did { get; set; }
    public string Type { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string? Content { get; set; }
    public string? Target { get; set; }
    public bool Unread { get; set; }
    public long Created { get; set; }
    public int Ago { get; set; }
}

public sealed class BoardRec
{
    public string Content { get; set; } = "";
    public string ReplyName { get; set; } = "";
    public string ReplyMessage { get; set; } = "";
    public bool Unread { get; set; }
    public long Created { get; set; }
    public int Ago { get; set; }
}

public sealed class PostRec
{
    public string Did { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Content { get; set; } = "";
    public int Likes { get; set; }
    public long Created { get; set; }
    public int Ago { get; set; }
    public List<ReplyRec> Replies { get; set; } = new();
    public HashSet<string> LikedBy = new();
}

public sealed class ReplyRec
{
    public string Nickname { get; set; } = "";
    public string Content { get; set; } = "";
    public long Created { get; set; }
    public int Ago { get; set; }
}

public sealed class UpdateRec
{
    public string Version { get; set; } = "";
    public int Build { get; set; }
    public long Size { get; set; }
    public string? Notes { get; set; }
    public string? Published { get; set; }
    public bool Force { get; set; }
}

/// <summary>Everything the stand-in keeps in memory. Tests reach it through the app's services.</summary>
public sealed class SiteState
{
    public SiteData Data { get; }
    /// <summary>Login token → uid.</summary>
    public Dictionary<string, string> Tokens { get; } = new();
    /// <summary>Login captcha id → code drawn by api/login_captcha.</summary>
    public Dictionary<string, string> LoginCaptchas { get; } = new();
    /// <summary>Accounts (lower case) that must send a captcha after a wrong password.</summary>
    public HashSet<string> NeedCaptcha { get; } = new();
    /// <summary>Captcha session cookie → code drawn by api/captcha.</summary>
    public Dictionary<string, string> SessionCaptchas { get; } = new();
    /// <summary>(day, did) → successful api/res calls that day.</summary>
    public Dictionary<(string Day, string Did), int> Downloads { get; } = new();
    public Dictionary<string, (byte[] Bytes, string Type)> Photos { get; } = new();
    public int Heartbeats { get; set; }
    public int NextPanId { get; set; }
    readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

    public SiteState(string dataPath)
    {
        Data = JsonSerializer.Deserialize<SiteData>(File.ReadAllText(dataPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var now = Now;
        foreach (var u in Data.Users)
        {
            foreach (var g in u.GoldLog) g.Created = now - g.Ago * 60L;
            foreach (var n in u.Notices) n.Created = now - n.Ago * 60L;
            foreach (var b in u.Board) b.Created = now - b.Ago * 60L;
        }
        foreach (var p in Data.Posts)
        {
            p.Created = now - p.Ago * 60L;
            foreach (var r in p.Replies) r.Created = now - r.Ago * 60L;
        }
        NextPanId = Data.Titles.SelectMany(t => t.Pans).Select(p => p.Id).DefaultIfEmpty(0).Max() + 1;
    }

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>The site's calendar runs on UTC+8, as the client's "new" badge does.</summary>
    public static DateTime Today => DateTime.UtcNow.AddHours(8).Date;
    public static string Day(int daysAgo, string format = "yyyy-MM-dd") => Today.AddDays(-daysAgo).ToString(format);

    public TitleRec? Title(string? did) => Data.Titles.FirstOrDefault(t => t.Did == did);

    public UserRec? User(string account) => Data.Users.FirstOrDefault(u =>
        string.Equals(u.Account, account, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Email, account, StringComparison.OrdinalIgnoreCase));

    public string? BearerToken(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    public UserRec? Me(HttpContext c) => UserOfToken(BearerToken(c));

    public UserRec? UserOfToken(string? token) =>
        token != null && Tokens.TryGetValue(token, out var uid) ? Data.Users.First(u => u.Uid == uid) : null;

    public string IssueToken(UserRec u)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        Tokens[token] = u.Uid;
        return token;
    }

    /// <summary>Adds (or with a negative change takes) coins and writes the coin log entry.</summary>
    public void AddGold(UserRec u, int change, string typeName, string explain)
    {
        u.Gold += change;
        u.GoldLog.Insert(0, new GoldLogRec { TypeName = typeName, Change = change, Balance = u.Gold, Explain = explain, Created = Now });
    }

    public string Sign(string text) => Convert.ToHexStringLower(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(text)))[..24];

    /// <summary>A play token names its episode after the dash; the rest signs did, episode and expiry.</summary>
    public string PlayToken(string did, int episode, long expired) => Sign($"play/{did}/{episode}/{expired}") + "-" + episode;

    public int? PlayEpisode(string did, string token, long expired)
    {
        var dash = token.LastIndexOf('-');
        if (dash < 0 || !int.TryParse(token[(dash + 1)..], out var ep)) return null;
        return expired > Now && token == PlayToken(did, ep, expired) ? ep : null;
    }

    public static string Code() => RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
}
