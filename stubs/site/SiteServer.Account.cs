// Stand-in for the GalmeZo film/torrent site (a local stand-in, not the real service): sign-in
// with captcha, the account, daily sign-in and BT coins, VIP exchange, messages, nickname, avatar.
using System.Security.Cryptography;

namespace Site;

public static partial class SiteServer
{
    static void GetUser(WebApplication app, SiteState s, string path, Func<HttpContext, UserRec, IResult> handler) =>
        Get(app, path, c => s.Me(c) is { } u ? handler(c, u) : Unauthorized(c));

    static void PostUser(WebApplication app, SiteState s, string path, Func<HttpContext, IFormCollection, UserRec, IResult> handler) =>
        Post(app, path, (c, f) => s.Me(c) is { } u ? handler(c, f, u) : Unauthorized(c));

    static IResult CaptchaPng(HttpContext c, string code, int scale)
    {
        c.Response.Headers.CacheControl = "no-store";
        return Results.File(Media.Captcha(code, scale), "image/png");
    }

    static void MapAccount(WebApplication app, SiteState s)
    {
        // A wrong password (or unknown account) answers 428 and from then on that account must
        // send the code of a picture drawn by api/login_captcha, until it signs in.
        Post(app, "/api/login", (c, f) =>
        {
            var account = f["mobile_email"].ToString().Trim();
            var password = f["password"].ToString();
            if (account.Length == 0 || password.Length == 0)
                return Err(400, T(c, "请填写账号和密码", "請填寫帳號和密碼", "Enter your account and password"));
            var key = account.ToLowerInvariant();
            if (s.NeedCaptcha.Contains(key))
            {
                var captcha = f["captcha"].ToString().Trim();
                if (captcha.Length == 0) return Err(428, T(c, "请输入图片验证码", "請輸入圖片驗證碼", "Enter the code shown in the picture"));
                if (!(s.LoginCaptchas.Remove(f["cid"].ToString(), out var code) && code == captcha))
                    return Err(428, T(c, "图片验证码错误，请重新输入", "圖片驗證碼錯誤，請重新輸入", "Wrong picture code, please try again"));
            }
            var u = s.User(account);
            if (u == null || u.Password != password)
            {
                s.NeedCaptcha.Add(key);
                return Err(428, T(c, "账号或密码错误，请输入图片验证码后重试", "帳號或密碼錯誤，請輸入圖片驗證碼後重試",
                    "Wrong account or password. Enter the picture code and try again"));
            }
            s.NeedCaptcha.Remove(key);
            return Ok(new { token = s.IssueToken(u), user = User(c, u) }, message: T(c, "登录成功", "登入成功", "Signed in"));
        });

        Get(app, "/api/login_captcha", c =>
        {
            var cid = Q(c, "cid");
            if (cid.Length == 0) return Err(400, "缺少 cid");
            var code = SiteState.Code();
            s.LoginCaptchas[cid] = code;
            return CaptchaPng(c, code, QInt(c, "scale", 1));
        });

        GetUser(app, s, "/api/me", (c, u) => Ok(User(c, u)));

        GetUser(app, s, "/api/web_cookie", (c, u) => Ok(new
        {
            items = new[] { new { name = "auth_token", value = s.BearerToken(c) }, new { name = "uid", value = (string?)u.Uid } },
            domain = c.Request.Host.Host,
            expires = SiteState.Now + 7 * 86400,
        }));

        GetUser(app, s, "/api/sign_status", (c, u) => Ok(new
        {
            signed = u.LastSign == SiteState.Day(0),
            days = u.LastSign == SiteState.Day(0) || u.LastSign == SiteState.Day(1) ? u.SignDays : 0,
        }));

        // Once a day: 5 coins on the first day of a streak, one more each day up to 10.
        PostUser(app, s, "/api/sign", (c, f, u) =>
        {
            var today = SiteState.Day(0);
            if (u.LastSign == today)
                return Ok(new { gold = 0, days = u.SignDays }, message: T(c, "今天已经签过了", "今天已經簽過了", "Already signed in today"));
            u.SignDays = u.LastSign == SiteState.Day(1) ? u.SignDays + 1 : 1;
            u.LastSign = today;
            var gold = 5 + Math.Min(u.SignDays - 1, 5);
            s.AddGold(u, gold, "每日签到", $"连续签到第 {u.SignDays} 天");
            return Ok(new { gold, days = u.SignDays }, message: T(c, $"签到成功，+{gold} BT币", $"簽到成功，+{gold} BT幣", $"Signed in, +{gold} BT coins"));
        });

        GetUser(app, s, "/api/gold_log", (c, u) => Paged(c, u.GoldLog.Select(g => new
        {
            typeName = g.TypeName, change = g.Change, balance = g.Balance, explain = g.Explain, created = g.Created,
        }), 15));

        GetUser(app, s, "/api/watching", (c, u) =>
        {
            var expired = SiteState.Now + 6 * 3600;
            return Ok(u.Watching.Where(w => s.Title(w.Did) != null).Select(w => new
            {
                did = w.Did, title = s.Title(w.Did)!.Title, image = Image(c, s.Title(w.Did)!), episode = w.Episode,
                pos = w.Pos, duration = w.Duration, percent = w.Duration > 0 ? (double?)w.Pos / w.Duration : null,
                playEntry = PlayEntry(s, w.Did, w.Episode, expired),
            }));
        });

        GetUser(app, s, "/api/unread", (c, u) => Ok(new { total = u.Notices.Count(n => n.Unread) + u.Board.Count(b => b.Unread) }));

        // Reading a page of a tab marks what it showed as read.
        GetUser(app, s, "/api/messages", (c, u) =>
        {
            if (Q(c, "tab") == "board")
            {
                var (posts, bmeta) = Page(u.Board.OrderByDescending(b => b.Created), QInt(c, "page", 1), 20);
                var board = posts.Select(b => new
                {
                    content = b.Content, created = b.Created,
                    reply = b.ReplyMessage.Length > 0 ? new { message = b.ReplyMessage, name = b.ReplyName } : null,
                }).ToList();
                posts.ForEach(b => b.Unread = false);
                return Ok(new { notice = (object?)null, board }, bmeta);
            }
            var type = Q(c, "type");
            var (notes, meta) = Page(u.Notices.Where(n => type is "" or "all" || n.Type == type).OrderByDescending(n => n.Created), QInt(c, "page", 1), 20);
            var list = notes.Select(n => new
            {
                did = n.Did, type = n.Type, nickname = n.Nickname, unread = n.Unread, content = n.Content,
                target = n.Target == null ? null : new { content = n.Target }, created = n.Created,
            }).ToList();
            notes.ForEach(n => n.Unread = false);
            var titles = notes.Select(n => s.Title(n.Did)).OfType<TitleRec>().DistinctBy(t => t.Did).ToDictionary(t => t.Did, t => t.Title);
            return Ok(new { notice = new { list, titles }, board = Array.Empty<object>() }, meta);
        });

        // The client sends no token here, so the code is tied to its session cookie (and to the
        // user as well when a token does come along).
        Get(app, "/api/captcha", c =>
        {
            var sid = c.Request.Cookies["cap_sid"];
            if (string.IsNullOrEmpty(sid))
            {
                sid = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
                c.Response.Cookies.Append("cap_sid", sid, new CookieOptions { HttpOnly = true, Path = "/" });
            }
            var code = SiteState.Code();
            s.SessionCaptchas[sid] = code;
            if (s.Me(c) is { } u) s.SessionCaptchas["u:" + u.Uid] = code;
            return CaptchaPng(c, code, QInt(c, "scale", 1));
        });

        PostUser(app, s, "/api/nickname", (c, f, u) =>
        {
            var given = f["code"].ToString().Trim();
            var ok = false;
            foreach (var key in new[] { c.Request.Cookies["cap_sid"] ?? "", "u:" + u.Uid })
                if (s.SessionCaptchas.Remove(key, out var code)) ok |= code == given;
            if (!ok) return Err(400, T(c, "验证码错误，请重新获取", "驗證碼錯誤，請重新取得", "Wrong code, please get a new one"));
            var nickname = f["nickname"].ToString().Trim();
            if (nickname.Length is < 2 or > 16) return Err(400, "昵称需要 2-16 个字");
            if (s.Data.Users.Any(o => o != u && o.Nickname == nickname)) return Err(400, "这个昵称已经有人用了");
            u.Nickname = nickname;
            return Ok(User(c, u), message: "昵称已修改");
        });

        PostUser(app, s, "/api/photo_upload", (c, f, u) =>
        {
            if (f.Files["image"] is not { Length: > 0 } file) return Err(400, "请选择一张图片");
            using var ms = new MemoryStream();
            file.CopyTo(ms);
            s.Photos[u.Uid] = (ms.ToArray(), string.IsNullOrEmpty(file.ContentType) ? "image/jpeg" : file.ContentType);
            u.Photo = $"/photo/{u.Uid}?v={Environment.TickCount64}";
            return Ok(new { photoUrl = Base(c) + u.Photo }, message: "头像已更新");
        });

        Get(app, "/photo/{uid}", c => s.Photos.TryGetValue(R(c, "uid"), out var p) ? Results.File(p.Bytes, p.Type) : Results.NotFound());

        // 150 / 700 / 1200 coins buy 1 / 6 / 12 months, counted on from the later of now and the
        // current expiry.
        PostUser(app, s, "/api/vip_exchange", (c, f, u) =>
        {
            var bt = int.TryParse(f["bt"], out var b) ? b : 0;
            var months = bt switch { 150 => 1, 700 => 6, 1200 => 12, _ => 0 };
            if (months == 0) return Err(400, "没有这个兑换档位");
            if (u.Gold < bt) return Err(400, T(c, $"BT币余额不足：需要 {bt} 枚，当前只有 {u.Gold} 枚", $"BT幣餘額不足：需要 {bt} 枚，目前只有 {u.Gold} 枚",
                $"Not enough BT coins: {bt} needed, {u.Gold} left"));
            u.VipExpired = DateTimeOffset.FromUnixTimeSeconds(Math.Max(SiteState.Now, u.VipExpired)).AddMonths(months).ToUnixTimeSeconds();
            s.AddGold(u, -bt, "兑换会员", $"兑换 {months} 个月尊享会员");
            return Ok(new { vipExpired = u.VipExpired, gold = u.Gold }, message: "兑换成功");
        });
    }
}
