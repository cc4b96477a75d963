// Stand-in for the GalmeZo film/torrent site (a local stand-in, not the real service): the
// community posts, the play page and its authorisation script, update info and heartbeats.
using System.Text;
using System.Text.Json;

namespace Site;

public static partial class SiteServer
{
    static object BbsPost(PostRec p, UserRec? me, bool full) => new
    {
        did = p.Did, title = p.Title, category = p.Category, nickname = p.Nickname, created = p.Created,
        content = full ? p.Content : null, likes = p.Likes + p.LikedBy.Count, liked = me != null && p.LikedBy.Contains(me.Uid),
        replyCount = p.Replies.Count,
        replies = full ? p.Replies.Select(r => (object)new { nickname = r.Nickname, content = r.Content, created = r.Created }) : [],
    };

    static void MapCommunity(WebApplication app, SiteState s)
    {
        Get(app, "/api/bbs_list", c =>
        {
            var filter = Q(c, "filter");
            var me = s.Me(c);
            return Paged(c, s.Data.Posts.Where(p => filter.Length == 0 || p.Category == filter)
                .OrderByDescending(p => p.Created).Select(p => BbsPost(p, me, false)), 10);
        });

        Get(app, "/api/bbs_item", c => s.Data.Posts.FirstOrDefault(p => p.Did == Q(c, "did")) is { } p
            ? Ok(BbsPost(p, s.Me(c), true))
            : Err(404, T(c, "帖子不存在", "帖子不存在", "Post not found")));

        PostUser(app, s, "/api/bbs_like", (c, f, u) =>
        {
            if (s.Data.Posts.FirstOrDefault(p => p.Did == f["did"]) is not { } p) return Err(404, T(c, "帖子不存在", "帖子不存在", "Post not found"));
            switch (f["action"].ToString())
            {
                case "like": p.LikedBy.Add(u.Uid); break;
                case "unlike": p.LikedBy.Remove(u.Uid); break;
                default: return Err(400, "action 只能是 like 或 unlike");
            }
            return Ok(new { likes = p.Likes + p.LikedBy.Count, liked = p.LikedBy.Contains(u.Uid) });
        });

        // The play page: refuses a wrong or expired token; with the login cookie it also puts the
        // title on the user's watching list.
        Get(app, "/play/{did}/{token}.html", c =>
        {
            var (did, token) = (R(c, "did"), R(c, "token"));
            long.TryParse(Q(c, "expired"), out var expired);
            var t = s.Title(did);
            if (t == null || s.PlayEpisode(did, token, expired) is not { } ep)
                return Html("<!doctype html><html lang=\"zh\"><head><meta charset=\"utf-8\"><title>403</title></head>" +
                    "<body><h1>403</h1><p>播放链接无效或已过期，请回到详情页重新打开。</p></body></html>", 403);
            if (s.UserOfToken(c.Request.Cookies["auth_token"]) is { } u)
            {
                var w = u.Watching.FirstOrDefault(x => x.Did == did) ?? new WatchRec { Did = did, Duration = t.Episodes > 0 ? 2700 : 7200 };
                u.Watching.Remove(w);
                if (w.Episode != ep) (w.Episode, w.Pos) = (ep, 0);
                u.Watching.Insert(0, w);
            }
            var name = t.Play > 1 ? $"{t.Title} 第{ep}集" : t.Title;
            var episodes = t.Play > 1 ? string.Concat(Enumerable.Range(1, t.Play).Select(e =>
                $"<a href=\"{Base(c)}/play/{did}/{s.PlayToken(did, e, expired)}.html?expired={expired}\"{(e == ep ? " class=\"on\"" : "")}>第{e}集</a>")) : "";
            var auth = $"{Base(c)}/user/requestmpd?did={did}&token={Uri.EscapeDataString(token)}&expired={expired}";
            return Html($$"""
                <!doctype html><html lang="zh"><head><meta charset="utf-8"><title>{{E(name)}} - 在线播放</title>
                <style>
                body{margin:0;background:#111;color:#ddd;font-family:sans-serif}
                .play-wrap{max-width:960px;margin:16px auto;padding:0 12px}
                [data-shaka-player-container]{position:relative;background:#000;aspect-ratio:16/9}
                [data-shaka-player-container] video{width:100%;height:100%;display:block}
                #status{position:absolute;left:12px;top:10px;font-size:13px;color:#aaa}
                .shaka-controls{position:absolute;right:10px;bottom:10px;display:flex;gap:8px}
                .shaka-controls button{background:rgba(0,0,0,.55);color:#fff;border:0;padding:6px 10px;border-radius:4px;cursor:pointer}
                body.web-fullscreen-active [data-shaka-player-container]{position:fixed;inset:0;z-index:10;aspect-ratio:auto}
                .play-episodes a{display:inline-block;margin:8px 8px 0 0;padding:4px 10px;color:#ddd;border:1px solid #444;border-radius:4px;text-decoration:none}
                .play-episodes a.on{border-color:#4a9eff;color:#4a9eff}
                </style></head>
                <body><div class="play-wrap"><h3>{{E(name)}}</h3>
                <div data-shaka-player-container><video id="video" playsinline poster="{{Image(c, t)}}"></video>
                <div id="status">正在获取播放授权…</div>
                <div class="shaka-controls">
                <button class="web-fullscreen-button" onclick="document.body.classList.toggle('web-fullscreen-active')">网页全屏</button>
                <button class="shaka-fullscreen-button"><i class="material-icons-round">fullscreen</i></button></div></div>
                <div class="play-episodes">{{episodes}}</div></div>
                <script>
                document.querySelector('.shaka-fullscreen-button').addEventListener('click', function () {
                  var box = document.querySelector('[data-shaka-player-container]');
                  if (document.fullscreenElement) document.exitFullscreen(); else if (box.requestFullscreen) box.requestFullscreen();
                });
                </script>
                <script src="{{E(auth)}}"></script>
                </body></html>
                """);
        });

        // The playback authorisation script; the stand-in has no media, so it only sets a global
        // and says so on the page.
        Get(app, "/user/requestmpd", c =>
        {
            var did = Q(c, "did");
            long.TryParse(Q(c, "expired"), out var expired);
            var ep = s.Title(did) == null ? null : s.PlayEpisode(did, Q(c, "token"), expired);
            var js = ep == null
                ? "window.playAuth = null;\n(function () { var s = document.getElementById('status'); if (s) s.textContent = '播放授权无效或已过期'; })();\n"
                : $"window.playAuth = {JsonSerializer.Serialize(new { did, episode = ep, expired })};\n" +
                  $"(function () {{ var s = document.getElementById('status'); if (s) s.textContent = '已授权：第 {ep} 集（替身站点没有片源）'; }})();\n";
            return Results.Content(js, "text/javascript; charset=utf-8", Encoding.UTF8, ep == null ? 403 : 200);
        });

        Get(app, "/api/update", c =>
        {
            var u = s.Data.Update;
            return Ok(new
            {
                hasUpdate = QInt(c, "build") < u.Build, version = u.Version, build = u.Build, size = u.Size,
                notes = u.Notes, published = u.Published, url = $"{Base(c)}/download/{PackageName(u, Q(c, "platform"))}", force = u.Force,
            });
        });

        Get(app, "/download/{file}", c =>
        {
            var u = s.Data.Update;
            var file = R(c, "file");
            if (file != PackageName(u, "linux") && file != PackageName(u, "windows")) return Results.NotFound();
            return Results.File(Media.Package(u.Version, u.Size), "application/octet-stream", file);
        });

        Post(app, "/api/heartbeat", (c, f) =>
        {
            s.Heartbeats++;
            Console.WriteLine($"[heartbeat #{s.Heartbeats}] platform={f["platform"]} version={f["version"]} build={f["build"]} from {c.Connection.RemoteIpAddress}");
            return Ok(new { count = s.Heartbeats });
        });
    }

    static string PackageName(UpdateRec u, string platform) =>
        platform == "windows" ? $"GalmeZo-{u.Version}-Setup.exe" : $"GalmeZo-{u.Version}.AppImage";
}
