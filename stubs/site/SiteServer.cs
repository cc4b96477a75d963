// Stand-in for the GalmeZo film/torrent site (a local stand-in, not the real service): an ASP.NET
// Core minimal API serving every endpoint the desktop client calls, from data.json plus memory.
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Site;

public static partial class SiteServer
{
    const int PerPage = 24;

    public static WebApplication Build(string[] args, string? dataPath = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
        builder.Services.AddSingleton(new SiteState(dataPath ?? Path.Combine(AppContext.BaseDirectory, "data.json")));
        var app = builder.Build();
        var s = app.Services.GetRequiredService<SiteState>();

        // One request at a time: the state is plain collections.
        var gate = new SemaphoreSlim(1);
        app.Use(async (c, next) =>
        {
            await gate.WaitAsync();
            try { await next(c); } finally { gate.Release(); }
        });

        MapCatalogue(app, s);
        MapTorrents(app, s);
        MapAccount(app, s);
        MapCommunity(app, s);
        app.MapFallback((HttpContext c) => Results.Json(Envelope(404, T(c, "接口不存在", "介面不存在", "Not found"), null, null), statusCode: 404));
        return app;
    }

    // ---- shared helpers ----

    static object Envelope(int code, string message, object? data, object? meta) => new { code, message, data, meta };

    static IResult Ok(object data, object? meta = null, string message = "ok") => Results.Json(Envelope(200, message, data, meta));

    static IResult Err(int code, string message) => Results.Json(Envelope(code, message, null, null));

    /// <summary>Picks the message for the request's lang (zh default, zh-Hant, en).</summary>
    static string T(HttpContext c, string zh, string hant, string en) =>
        c.Request.Query["lang"].ToString() switch { "zh-Hant" => hant, "en" => en, _ => zh };

    static IResult Unauthorized(HttpContext c) => Err(401, T(c, "请先登录", "請先登入", "Please sign in first"));

    static IResult VipGate(HttpContext c) => Err(403, T(c,
        "该资源为尊享会员专享，开通尊享会员后即可下载",
        "該資源為尊享會員專享，開通尊享會員後即可下載",
        "This resource is for Premium members only. Get Premium to download it."));

    static string Q(HttpContext c, string key) => c.Request.Query[key].ToString();

    static int QInt(HttpContext c, string key, int fallback = 0) => int.TryParse(Q(c, key), out var v) ? v : fallback;

    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    static (List<T> Items, object Meta) Page<T>(IEnumerable<T> all, int page, int perPage = PerPage)
    {
        var list = all.ToList();
        var pages = Math.Max(1, (list.Count + perPage - 1) / perPage);
        page = Math.Clamp(page, 1, pages);
        return (list.Skip((page - 1) * perPage).Take(perPage).ToList(), new { page, pages, total = list.Count, perPage });
    }

    static IResult Paged<T>(HttpContext c, IEnumerable<T> all, int perPage = PerPage)
    {
        var (items, meta) = Page(all, QInt(c, "page", 1), perPage);
        return Ok(items!, meta);
    }

    static void Get(WebApplication app, string path, Func<HttpContext, IResult> handler) => app.MapGet(path, handler);

    /// <summary>POST handlers get the form read up front (an empty one when the body is not a form).</summary>
    static void Post(WebApplication app, string path, Func<HttpContext, IFormCollection, IResult> handler) =>
        app.MapPost(path, (Func<HttpContext, Task<IResult>>)(async c => handler(c, c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty)));

    static IResult Html(string html, int status = 200) => Results.Content(html, "text/html; charset=utf-8", Encoding.UTF8, status);

    static string E(string? text) => System.Net.WebUtility.HtmlEncode(text ?? "");

    static string Image(HttpContext c, TitleRec t) => $"{Base(c)}/img/{t.Did}.png";

    static string Badge(TitleRec t) =>
        t.Episodes > 0 ? (t.Latest < t.Episodes ? $"更新至{t.Latest}集" : $"全{t.Episodes}集")
        : t.Torrents.Any(r => Regex.IsMatch(r.Name, "2160p|4K", RegexOptions.IgnoreCase)) ? "4K" : "";

    static object Item(HttpContext c, TitleRec t, int? rank = null, bool badge = true) => new
    {
        did = t.Did, title = t.Title, image = Image(c, t), score = t.Score, char_date = SiteState.Day(t.Days),
        rank, year = t.Year.ToString(), badge = badge ? Badge(t) : "", torrentCount = t.Torrents.Count,
    };

    static object PlayEntry(SiteState s, string did, int episode, long expired) =>
        new { did, token = s.PlayToken(did, episode, expired), expired, episode };

    static object User(HttpContext c, UserRec u) =>
        new { uid = u.Uid, nickname = u.Nickname, photo = u.Photo == null ? null : Base(c) + u.Photo, gold = u.Gold, vipExpired = u.VipExpired };

    static string Mark(string text, string q, string pre, string post) =>
        q.Length == 0 ? text : Regex.Replace(text, Regex.Escape(q), m => pre + m.Value + post, RegexOptions.IgnoreCase);

    static bool Has(string? text, string q) => text != null && text.Contains(q, StringComparison.OrdinalIgnoreCase);

    static bool Matches(TitleRec t, string q) =>
        Has(t.Title, q) || Has(t.Alias, q) || t.Stars.Any(x => Has(x, q)) || t.Director.Any(x => Has(x, q));

    // ---- catalogue ----

    static void MapCatalogue(WebApplication app, SiteState s)
    {
        Get(app, "/api/nav", c => Ok(s.Data.Nav.Select(n => new
        {
            id = n.Id, name = n.Name, icon = n.Icon, external = n.External,
            newCount = s.Data.Titles.Count(t => t.Column == n.Name && t.Days == 0),
            url = n.Url is { } u && u.StartsWith('/') ? Base(c) + u : n.Url,
        })));

        Get(app, "/api/index", c =>
        {
            var all = s.Data.Titles;
            var year = all.Where(t => t.Year <= SiteState.Today.Year).Max(t => t.Year);
            IEnumerable<object> Block(IEnumerable<TitleRec> items) => items.Take(12).Select(t => Item(c, t));
            return Ok(new
            {
                hot = all.OrderByDescending(t => t.Hot).Take(10).Select(t => new { title = t.Title, count = t.Hot, did = t.Did }),
                follow = Block(all.OrderByDescending(t => t.Hot)),
                erotica = Block(all.Where(t => t.Tags.Contains("情感")).OrderBy(t => t.Days)),
                tv = Block(all.Where(t => t.Column == "电视剧").OrderBy(t => t.Days).ThenByDescending(t => t.Hot)),
                @new = Block(all.Where(t => t.Year == year).OrderBy(t => t.Days)),
                list = Block(all.OrderBy(t => t.Days).ThenByDescending(t => t.Hot)),
                date = SiteState.Day(0),
                year,
            });
        });

        Get(app, "/api/search", c =>
        {
            var q = Q(c, "q").Trim();
            var hits = s.Data.Titles.Where(t => q.Length > 0 && Matches(t, q)).OrderByDescending(t => Has(t.Title, q)).ThenByDescending(t => t.Hot);
            return Paged(c, hits.Select(t => Item(c, t, badge: false)));
        });

        Get(app, "/api/filter", c =>
        {
            IEnumerable<TitleRec> q = s.Data.Titles;
            var opts = s.Data.FilterOptions;
            if (Q(c, "column") is { Length: > 0 } column) q = q.Where(t => t.Column == column);
            if (Q(c, "tag") is { Length: > 0 } tag) q = q.Where(t => t.Tags.Contains(tag));
            if (Q(c, "star") is { Length: > 0 } star) q = q.Where(t => t.Stars.Contains(star));
            if (Q(c, "director") is { Length: > 0 } director) q = q.Where(t => t.Director.Contains(director));
            if (Q(c, "country") is { Length: > 0 } country) q = q.Where(t => t.Country.Contains(country));
            if (Q(c, "showtime") is { Length: > 0 } showtime) q = q.Where(t => t.Year.ToString() == showtime);
            if (opts.Country.FirstOrDefault(o => o.Value == QInt(c, "countryID") && o.Value > 0) is { } ctry)
                q = q.Where(t => t.Country.Contains(ctry.Label));
            if (opts.Year.FirstOrDefault(o => o.Value == QInt(c, "year") && o.Value > 0) is { } yr)
            {
                var oldest = opts.Year.Select(o => int.TryParse(o.Label, out var y) ? y : int.MaxValue).Min();
                q = int.TryParse(yr.Label, out var y) ? q.Where(t => t.Year == y) : q.Where(t => t.Year < oldest);
            }
            if (Q(c, "isbt") == "1") q = q.Where(t => t.Torrents.Count > 0);
            if (Q(c, "isplay") == "1") q = q.Where(t => t.Play > 0);
            q = QInt(c, "sort") switch
            {
                1 => q.OrderByDescending(t => t.ScoreValue),
                2 => q.OrderByDescending(t => t.Torrents.Sum(r => r.Heat)),
                3 => q.OrderByDescending(t => t.Showdate),
                _ => q.OrderBy(t => t.Days).ThenByDescending(t => t.Hot),
            };
            return Paged(c, q.Select(t => Item(c, t)));
        });

        Get(app, "/api/top250", c => Paged(c, s.Data.Titles.OrderByDescending(t => t.ScoreValue).Take(250)
            .Select((t, i) => Item(c, t, rank: i + 1))));

        Get(app, "/api/ranking", c =>
        {
            var today = SiteState.Day(0);
            return Ok(s.Downloads.Where(d => d.Key.Day == today).OrderByDescending(d => d.Value).Take(50)
                .Select(d => new { title = s.Title(d.Key.Did)!.Title, count = d.Value, did = d.Key.Did }));
        });

        Get(app, "/api/tags", c =>
        {
            var pid = Q(c, "pid");
            var tags = pid.Length > 0 ? s.Data.Nav.FirstOrDefault(n => n.Id == pid)?.Tags ?? [] : s.Data.Nav.SelectMany(n => n.Tags).Distinct();
            return Ok(tags.Select(name => new { name }));
        });

        Get(app, "/api/filter_options", c => Ok(s.Data.FilterOptions));

        Get(app, "/api/item", c =>
        {
            if (s.Title(Q(c, "did")) is not { } t) return Err(404, T(c, "影片不存在", "影片不存在", "Title not found"));
            var me = s.Me(c);
            t.Views++;
            var expired = SiteState.Now + 6 * 3600;
            var still = $"<p><img src=\"{Base(c)}/img/still-{t.Did}.png\" alt=\"{E(t.Title)}\"></p>";
            var cut = t.Text.IndexOf("</p>", StringComparison.Ordinal);
            return Ok(new
            {
                did = t.Did, title = t.Title, image = Image(c, t), alias = t.Alias, tags = t.Tags, stars = t.Stars,
                director = t.Director, country = t.Country, showdate = t.Showdate, updated = SiteState.Day(t.Days), score = t.Score,
                text = cut < 0 ? t.Text + still : t.Text.Insert(cut + 4, still),
                playList = Enumerable.Range(1, t.Play).Select(e => PlayEntry(s, t.Did, e, expired)),
                pan = t.Pans.Where(p => p.Status == 1 || p.Owner == me?.Uid).Select(p => Pan(s, p, me)),
                panTypes = s.Data.PanTypes.Select(p => new { name = p.Name }),
                torrents = t.Torrents.Select((r, i) => new { index = i, name = r.Name, size = r.Size, date = SiteState.Day(r.Days, "yyyy/MM/dd"), price = r.Price, heat = r.Heat }),
                interested = s.Data.Titles.Where(o => o != t && (o.Column == t.Column || o.Tags.Intersect(t.Tags).Any()))
                    .OrderByDescending(o => o.Tags.Intersect(t.Tags).Count()).ThenByDescending(o => o.Hot).Take(6).Select(o => Item(c, o)),
            });
        });

        // The search-suggestion service: its own JSON body and answer, no envelope.
        app.MapPost("/suggest", (Func<HttpContext, Task<IResult>>)(async c =>
        {
            var body = await c.Request.ReadFromJsonAsync<JsonElement>();
            string Str(string key, string fallback) => body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : fallback;
            var q = Str("query_string", "").Trim();
            var limit = body.TryGetProperty("limit", out var l) && l.TryGetInt32(out var n) ? n : 10;
            var (pre, post) = (Str("highlight_pre_tag", "<em>"), Str("highlight_post_tag", "</em>"));
            var hits = s.Data.Titles.Where(t => q.Length > 0 && Matches(t, q))
                .OrderByDescending(t => Has(t.Title, q)).ThenByDescending(t => t.Hot).Take(limit)
                .Select(t => new
                {
                    did = t.Did, year = t.Year.ToString(), score = t.Score, torrents = t.Torrents.Count,
                    _formatted = new { title = Mark(t.Title, q, pre, post), stars = t.Stars.Select(x => Mark(x, q, pre, post)) },
                }).ToList();
            return Results.Json(new { hits, query = q, limit, estimatedTotalHits = hits.Count });
        }));

        app.MapGet("/img/{name}.png", (string name) => Results.File(Media.Placeholder(name), "image/png"));

        Get(app, "/about.html", c => Html($$"""
            <!doctype html><html lang="zh"><head><meta charset="utf-8"><title>关于本站</title>
            <style>body{font-family:sans-serif;max-width:720px;margin:40px auto;padding:0 20px;line-height:1.7;color:#333}</style></head>
            <body><h1>关于本站</h1>
            <p>这里是 GalmeZo 客户端在本地使用的替身站点（stand-in），不是真正的影视站。</p>
            <p>片库里的 {{s.Data.Titles.Count}} 部影片、用户、帖子和留言都是虚构的示例数据，网盘和种子链接也不指向任何真实资源。</p>
            <p>每天签到可以领 BT 币，BT 币可以兑换尊享会员：150 枚一个月，700 枚六个月，1200 枚十二个月。</p>
            </body></html>
            """));
    }

    static object Pan(SiteState s, PanRec p, UserRec? me) => new
    {
        id = p.Id, pan = p.Pan, pan_name = s.Data.PanTypes.FirstOrDefault(x => x.Pan == p.Pan)?.Name ?? p.Pan,
        has_sub = p.HasSub, quality = p.Quality, episode = p.Episode, size_text = p.SizeText, remark = p.Remark,
        nickname = p.Nickname, created = p.Created, click_num = p.ClickNum, status = p.Status,
        mine = me != null && p.Owner == me.Uid,
    };
}
