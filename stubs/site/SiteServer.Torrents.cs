// Stand-in for the GalmeZo film/torrent site (a local stand-in, not the real service): torrents,
// the VIP gate, and the cloud-drive links that users share.
using System.Text;
using System.Text.RegularExpressions;

namespace Site;

public static partial class SiteServer
{
    static string R(HttpContext c, string key) => c.Request.RouteValues[key]?.ToString() ?? "";

    static (TitleRec? Title, TorrentRec? Torrent) FindTorrent(SiteState s, string did, string n) =>
        s.Title(did) is { } t && int.TryParse(n, out var i) && i >= 0 && i < t.Torrents.Count ? (t, t.Torrents[i]) : (null, null);

    static IResult NoTorrent(HttpContext c) => Err(404, T(c, "种子不存在", "種子不存在", "Torrent not found"));

    static (TitleRec? Title, PanRec? Pan) FindPan(SiteState s, string id) =>
        s.Data.Titles.SelectMany(t => t.Pans.Select(p => (t, p))).FirstOrDefault(x => x.p.Id.ToString() == id) is ({ } t, { } p) ? (t, p) : (null, null);

    static IResult NoPan(HttpContext c) => Err(404, T(c, "链接不存在或已被删除", "連結不存在或已被刪除", "This link no longer exists"));

    static void MapTorrents(WebApplication app, SiteState s)
    {
        Get(app, "/api/down", c =>
        {
            var (t, r) = FindTorrent(s, Q(c, "did"), Q(c, "n"));
            if (t == null || r == null) return NoTorrent(c);
            if (r.Price > 0 && s.Me(c)?.IsVip != true) return VipGate(c);
            return Ok(new
            {
                name = r.Name, title = t.Title, size = r.Size,
                files = Media.Files(t, r).Select(f => new { path = f.Path, size = Media.FormatSize(f.Size) }),
            });
        });

        Get(app, "/api/res", c =>
        {
            if (s.Me(c) is not { } me) return Unauthorized(c);
            var (t, r) = FindTorrent(s, Q(c, "did"), Q(c, "n"));
            if (t == null || r == null) return NoTorrent(c);
            if (r.Price > 0 && !me.IsVip) return VipGate(c);
            var n = Q(c, "n");
            var magnet = $"magnet:?xt=urn:btih:{Media.InfoHash(t, r)}&dn={Uri.EscapeDataString(r.Name)}";
            r.Heat++;
            var key = (SiteState.Day(0), t.Did);
            s.Downloads[key] = s.Downloads.GetValueOrDefault(key) + 1;
            return Ok(new
            {
                magnet,
                xl = "thunder://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("AA" + magnet + "ZZ")),
                bturl = $"{Base(c)}/torrent/{t.Did}/{n}.torrent?key={s.Sign($"bt/{t.Did}/{n}")}",
            });
        });

        // The link from api/res carries a signature, so the file downloads without a login header.
        Get(app, "/torrent/{did}/{n}.torrent", c =>
        {
            var (did, n) = (R(c, "did"), R(c, "n"));
            var (t, r) = FindTorrent(s, did, n);
            if (t == null || r == null) return Results.NotFound();
            if (Q(c, "key") != s.Sign($"bt/{did}/{n}")) return Results.StatusCode(403);
            return Results.File(Media.TorrentFile(t, r, Base(c) + "/announce"), "application/x-bittorrent", r.Name + ".torrent");
        });

        Get(app, "/api/pan_get", c =>
        {
            var (_, p) = FindPan(s, Q(c, "id"));
            if (p == null || (p.Status != 1 && p.Owner != s.Me(c)?.Uid)) return NoPan(c);
            p.ClickNum++;
            return Ok(new { url = p.Url, code = p.Code });
        });

        Post(app, "/api/pan_submit", (c, f) =>
        {
            if (s.Me(c) is not { } me) return Unauthorized(c);
            if (s.Title(f["did"]) is not { } t) return Err(404, T(c, "影片不存在", "影片不存在", "Title not found"));
            var text = f["url"].ToString();
            var remark = f["remark"].ToString().Trim();
            if (Regex.IsMatch(remark, @"https?://|www\.", RegexOptions.IgnoreCase)) return Err(400, "备注里不能放网址");
            var links = Regex.Matches(text, @"https?://[A-Za-z0-9._~:/?#@!$&'*+,;=%-]+");
            if (links.Count == 0) return Err(400, "没有找到网盘链接，请粘贴完整的分享文案");
            var items = new List<object>();
            var added = 0;
            for (var i = 0; i < links.Count; i++)
            {
                var url = links[i].Value.TrimEnd('.', ',', ';');
                var start = i > 0 ? links[i - 1].Index + links[i - 1].Length : 0;
                var end = i + 1 < links.Count ? links[i + 1].Index : text.Length;
                var before = text[start..links[i].Index];
                var after = text[(links[i].Index + links[i].Length)..end];
                var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : "";
                var type = s.Data.PanTypes.FirstOrDefault(p => p.Hosts.Contains(host));
                if (type == null) { items.Add(new { ok = false, msg = "不支持这个网盘", url }); continue; }
                if (t.Pans.Any(p => p.Url == url)) { items.Add(new { ok = false, msg = "这条链接已经有人分享过了", url }); continue; }
                var code = Regex.Match(url + " " + after, @"(?:提取码|密码|访问码|code|pwd)\s*[:：=]?\s*([A-Za-z0-9]{4,6})", RegexOptions.IgnoreCase);
                var quality = f["quality"].ToString().Trim();
                if (quality.Length == 0) quality = Regex.Match(before, @"4K|2160p|1080p|720p|蓝光|HDR", RegexOptions.IgnoreCase).Value.ToUpperInvariant();
                var size = Regex.Match(before + after, @"(\d+(?:\.\d+)?)\s*(T|G|M)B?(?![A-Za-z])", RegexOptions.IgnoreCase);
                t.Pans.Add(new PanRec
                {
                    Id = s.NextPanId++, Pan = type.Pan, Url = url, Code = code.Success ? code.Groups[1].Value : "",
                    Quality = quality, Episode = f["episode"].ToString().Trim(), Remark = remark,
                    SizeText = size.Success ? $"{size.Groups[1].Value} {size.Groups[2].Value.ToUpperInvariant()}B" : "",
                    HasSub = f["sub"] == "1" || before.Contains("中字"), Nickname = me.Nickname,
                    Created = SiteState.Day(0), Status = 0, Owner = me.Uid,
                });
                items.Add(new { ok = true, msg = type.Name + " 已收录，复核后公开", url });
                added++;
            }
            return Ok(new { added, items }, message: added > 0 ? $"提交成功 {added} 条，复核通过后所有人可见" : "没有可以收录的新链接");
        });

        Post(app, "/api/pan_report", (c, f) =>
        {
            if (s.Me(c) is not { } me) return Unauthorized(c);
            var (_, p) = FindPan(s, f["id"].ToString());
            if (p == null) return NoPan(c);
            if (!int.TryParse(f["reason"], out var reason) || reason is < 1 or > 4) return Err(400, "请选择举报原因");
            if (!p.Reports.Add(me.Uid)) return Err(400, "你已经举报过这条链接了");
            return Ok(new { reports = p.Reports.Count }, message: "举报已收到，我们会尽快复核");
        });

        Post(app, "/api/pan_del", (c, f) =>
        {
            if (s.Me(c) is not { } me) return Unauthorized(c);
            var (t, p) = FindPan(s, f["id"].ToString());
            if (p == null) return NoPan(c);
            if (p.Owner != me.Uid) return Err(403, "只能删除自己分享的链接");
            t!.Pans.Remove(p);
            return Ok(new { id = p.Id }, message: "已删除");
        });
    }
}
