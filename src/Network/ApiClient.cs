/*
 * Wraps calls to a JSON API whose replies share an envelope of code, message, data and optional
 * meta. One shared instance holds the HttpClient, the bearer token and the deserializer options.
 * Endpoint methods build a URL with BuildUrl, which adds the base URL from settings and a lang
 * parameter. They send it through SendAsync, which turns network failures into ApiException, and
 * unwrap the reply with Parse or ParseEnvelope, where any code other than 200 becomes an
 * ApiException. Some GET replies are written to DiskCache under a CacheKey and read back by
 * CachedAsync, and calls that change a resource's links drop the cached api/item entry for that
 * did.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalmeZo.Models;

namespace GalmeZo.Network;

/// <summary>
/// Only one instance exists, because the constructor is private and Shared creates it, so Token and
/// the HttpClient are shared by every caller.
/// </summary>
public sealed class ApiClient {
    public static ApiClient Shared { get; } = new();

    public const string SuggestEndpoint = "https://search.service.example/index";

    private readonly HttpClient _http;
    /// <summary>
    /// Each request reads this value when its URL is built, so a new base URL applies from the next
    /// call. The setter saves the settings at once.
    /// </summary>
    public string BaseUrl {
        get => GalmeZo.Store.AppSettings.Shared.BaseUrl;
        set {
            GalmeZo.Store.AppSettings.Shared.BaseUrl = value;
            GalmeZo.Store.AppSettings.Shared.Save();
        }
    }
    /// <summary>
    /// When non-empty, it is sent as "Bearer " + Token by the envelope methods, PlayScriptAsync and
    /// UploadPhotoAsync. SuggestAsync, LoginCaptchaAsync and CaptchaAsync never send it.
    /// </summary>
    public string? Token { get; set; }
    /// <summary>
    /// Property names match regardless of case, and quoted numbers are accepted, so "42" in the
    /// reply reads into an int field.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true, NumberHandling = JsonNumberHandling.AllowReadingFromString };

    private ApiClient() {
        // When the 30-second timeout expires, HttpClient throws TaskCanceledException while the
        // caller's token is not cancelled, and SendAsync reports that case as a timeout.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // The User-Agent is chosen by OS: the Linux string on Linux and the Windows string
        // everywhere else.
        _http.DefaultRequestHeaders.Add("User-Agent", System.OperatingSystem.IsLinux() ? "IxneTia-Linux/1.0" : "IxneTia-Windows/1.0");
    }

    /// <summary>
    /// Failures are mapped to ApiException with code -1 and a localized message. HTTP status codes
    /// are not checked here, so each caller decides how to treat a non-success reply.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) {
        try {
            return await _http.SendAsync(request, ct);
        } catch (HttpRequestException e) when (e.InnerException is System.Net.Sockets.SocketException se
            && se.SocketErrorCode is System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoData) {
            // DNS-type socket errors (HostNotFound, TryAgain, NoData) get their own message. This
            // filtered catch must stay above the general HttpRequestException catch, or it would
            // never be reached.
            throw new ApiException(-1, L10nFns.L("连不上服务器，请检查网络连接（或稍后重试）"));
        } catch (HttpRequestException) {
            throw new ApiException(-1, L10nFns.L("网络连接失败，请检查网络后重试"));
        } catch (TaskCanceledException) when (!ct.IsCancellationRequested) {
            throw new ApiException(-1, L10nFns.L("网络超时，请稍后重试"));
        }
    }

    /// <summary>
    /// The status code is ignored, and the body is always parsed, so the envelope code decides
    /// success. The cache is written only after Parse succeeds, so error replies are never cached.
    /// The raw body is stored rather than the object, and CachedAsync parses it again.
    /// </summary>
    public async Task<(T Data, Meta? Meta)> GetAsync<T>(string path, Dictionary<string, string>? query = null, bool cacheable = false, CancellationToken ct = default) {
        var url = BuildUrl(path, query);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(Token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
        using var response = await SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        var envelope = Parse<T>(body);
        // The key is built from the caller's query, not the lang-extended one from BuildUrl,
        // because CacheKey adds the lang parameter itself.
        if (cacheable) await DiskCache.Shared.WriteAsync(CacheKey(path, query), body);
        return envelope;
    }

    /// <summary>
    /// The form goes in the body, while BuildUrl may still append lang as a query string. Parse
    /// applies the same code-200 and non-null-data rule as GetAsync.
    /// </summary>
    public async Task<(T Data, Meta? Meta)> PostAsync<T>(string path, Dictionary<string, string> form, CancellationToken ct = default) {
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(path)) {
            Content = new FormUrlEncodedContent(form)
        };
        if (!string.IsNullOrEmpty(Token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
        using var response = await SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        return Parse<T>(body);
    }

    /// <summary>
    /// Only the HTTP status is checked here; the reply body is never read or parsed.
    /// </summary>
    public async Task PostVoidAsync(string path, Dictionary<string, string> form, CancellationToken ct = default) {
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(path)) {
            Content = new FormUrlEncodedContent(form)
        };
        if (!string.IsNullOrEmpty(Token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
        using var response = await SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, L10nFns.L("上报失败"));
    }

    /// <summary>
    /// ParseEnvelope is used because replies here may carry no data. Parse would reject those, so
    /// only the code is checked, and the message is returned, or "" when absent.
    /// </summary>
    public async Task<string> PostMessageAsync(string path, Dictionary<string, string> form, CancellationToken ct = default) {
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl(path)) {
            Content = new FormUrlEncodedContent(form)
        };
        if (!string.IsNullOrEmpty(Token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
        using var response = await SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        var env = ParseEnvelope<object>(body);
        if (env.Code != 200) throw new ApiException(env.Code, env.Message ?? L10nFns.L("接口返回异常"));
        return env.Message ?? "";
    }

    /// <summary>
    /// The same deserialization as Parse, but without the code or data checks. Callers must check
    /// Code themselves.
    /// </summary>
    private Envelope<T> ParseEnvelope<T>(string body) {
        Envelope<T>? env;
        try { env = JsonSerializer.Deserialize<Envelope<T>>(body, _json); } catch (JsonException e) { throw new ApiException(-1, L10nFns.L("响应不是合法 JSON：") + e.Message); }
        return env ?? throw new ApiException(-1, L10nFns.L("响应为空"));
    }

    /// <summary>
    /// Returns default when DiskCache has no entry within maxAge, and also on any parse failure,
    /// including a stored envelope with an error code. Nothing thrown by parsing escapes.
    /// </summary>
    public async Task<T?> CachedAsync<T>(string path, Dictionary<string, string>? query = null, TimeSpan? maxAge = null) {
        var body = await DiskCache.Shared.ReadAsync(CacheKey(path, query), maxAge);
        if (body == null) return default;
        try { return Parse<T>(body).Data; } catch { return default; }
    }

    /// <summary>
    /// Success needs both code 200 and non-null data. For example, {"code":200,"data":null} still
    /// throws an ApiException carrying code 200.
    /// </summary>
    private (T Data, Meta? Meta) Parse<T>(string body) {
        Envelope<T>? env;
        try { env = JsonSerializer.Deserialize<Envelope<T>>(body, _json); } catch (JsonException e) { throw new ApiException(-1, L10nFns.L("响应不是合法 JSON：") + e.Message); }
        if (env == null) throw new ApiException(-1, L10nFns.L("响应为空"));
        if (env.Code != 200 || env.Data == null) throw new ApiException(env.Code, env.Message ?? L10nFns.L("接口返回异常"));
        return (env.Data, env.Meta);
    }

    /// <summary>
    /// One slash joins the two parts, so a base URL ending "/" and the path "/api/nav" give
    /// ".../api/nav". The query is copied before lang is added, which leaves the caller's
    /// dictionary unchanged and overwrites any "lang" key it had. Keys and values are
    /// percent-escaped, and an empty query adds no "?".
    /// </summary>
    private string BuildUrl(string path, Dictionary<string, string>? query = null) {
        var url = BaseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
        var p = L10n.ApiParam;
        if (p != null) { query = query == null ? new Dictionary<string, string>() : new Dictionary<string, string>(query); query["lang"] = p; }
        if (query is { Count: > 0 }) {
            var pairs = new List<string>();
            foreach (var (key, value) in query)
                pairs.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value));
            url += "?" + string.Join("&", pairs);
        }
        return url;
    }

    /// <summary>
    /// Keys are sorted ordinally, so insertion order does not change the result. For example, path
    /// "/api/filter/" with lang "en" and query {page:"2", a:"x"} gives "api/filter@en_a-x_page-2",
    /// and the '/' then becomes '_'.
    /// </summary>
    private static string CacheKey(string path, Dictionary<string, string>? query) {
        var key = path.Trim('/');
        var l = L10n.ApiParam;
        if (l != null) key += "@" + l;
        if (query is { Count: > 0 }) {
            var keys = new List<string>(query.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys) key += "_" + k + "-" + query[k];
        }
        // Every character listed by Path.GetInvalidFileNameChars is replaced with '_'. This
        // includes '/' on all platforms, so "api/index" becomes "api_index".
        foreach (var c in Path.GetInvalidFileNameChars()) key = key.Replace(c, '_');
        return key;
    }

    /// <summary>
    /// This call and CachedHomeAsync both use "api/index" with no query, so they read and write the
    /// same cache key.
    /// </summary>
    public Task<(HomeData Data, Meta? Meta)> HomeAsync(CancellationToken ct = default)
        => GetAsync<HomeData>("api/index", cacheable: true, ct: ct);

    public Task<HomeData?> CachedHomeAsync() => CachedAsync<HomeData>("api/index", maxAge: TimeSpan.FromMinutes(10));

    public Task<(List<NavItem> Data, Meta? Meta)> NavAsync(CancellationToken ct = default)
        => GetAsync<List<NavItem>>("api/nav", cacheable: true, ct: ct);

    /// <summary>
    /// Search results are never cached.
    /// </summary>
    public Task<(List<Item> Data, Meta? Meta)> SearchAsync(string q, int page, CancellationToken ct = default)
        => GetAsync<List<Item>>("api/search", new() { ["q"] = q, ["page"] = page.ToString() }, ct: ct);

    /// <summary>联想：直接请求搜索服务，响应不成功或无法解析时返回空列表。</summary>
    public async Task<List<SuggestItem>> SuggestAsync(string q, CancellationToken ct = default) {
        // Asks for at most 10 hits with only the title and stars fields, and wraps matches in
        // <b>…</b>.
        var body = JsonSerializer.Serialize(new {
            query_string = q,
            limit = 10,
            select = new[] { "title", "stars" },
            highlight_pre_tag = "<b>",
            highlight_post_tag = "</b>",
        });
        // The URL comes from the SuggestUrl setting, not BaseUrl, so no lang parameter or bearer
        // header is added.
        using var request = new HttpRequestMessage(HttpMethod.Post, GalmeZo.Store.AppSettings.Shared.SuggestUrl) {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        using var response = await SendAsync(request, ct);
        // A non-success status yields an empty list. Network failures still throw from SendAsync.
        if (!response.IsSuccessStatusCode) return new List<SuggestItem>();
        var raw = await response.Content.ReadAsStringAsync(ct);
        try {
            // Returns an empty list when the reply deserializes to null or has a null hits field.
            // A missing hits field keeps the initialized empty list.
            return JsonSerializer.Deserialize<SuggestResponse>(raw, _json)?.Hits ?? new List<SuggestItem>();
        } catch (JsonException) {
            return new List<SuggestItem>();
        }
    }

    /// <summary>
    /// Only the "hits" field is mapped; any other fields in the reply are ignored.
    /// </summary>
    private sealed class SuggestResponse {
        [JsonPropertyName("hits")] public List<SuggestItem> Hits { get; set; } = new();
    }

    public Task<(List<Item> Data, Meta? Meta)> FilterAsync(Dictionary<string, string> query, int page, CancellationToken ct = default) {
        // The query is copied, so the caller's dictionary keeps its contents, and the page
        // argument replaces any "page" key in it.
        var q = new Dictionary<string, string>(query) { ["page"] = page.ToString() };
        return GetAsync<List<Item>>("api/filter", q, cacheable: true, ct: ct);
    }

    public Task<(List<Item> Data, Meta? Meta)> Top250Async(int page, CancellationToken ct = default)
        => GetAsync<List<Item>>("api/top250", new() { ["page"] = page.ToString() }, cacheable: true, ct: ct);

    public Task<(List<RankItem> Data, Meta? Meta)> RankingAsync(CancellationToken ct = default)
        => GetAsync<List<RankItem>>("api/ranking", cacheable: true, ct: ct);

    /// <summary>
    /// A null pid sends no query at all.
    /// </summary>
    public Task<(List<Tag> Data, Meta? Meta)> TagsAsync(string? pid = null, CancellationToken ct = default)
        => GetAsync<List<Tag>>("api/tags", pid == null ? null : new() { ["pid"] = pid }, ct: ct);

    public Task<(FilterOptions Data, Meta? Meta)> FilterOptionsAsync(CancellationToken ct = default)
        => GetAsync<FilterOptions>("api/filter_options", cacheable: true, ct: ct);

    /// <summary>
    /// Reads the entry that FilterOptionsAsync writes, and accepts it for up to 7 days.
    /// </summary>
    public Task<FilterOptions?> CachedFilterOptionsAsync()
        => CachedAsync<FilterOptions>("api/filter_options", maxAge: TimeSpan.FromDays(7));

    public Task<(TorrentDetail Data, Meta? Meta)> TorrentAsync(string did, int index, CancellationToken ct = default)
        => GetAsync<TorrentDetail>("api/down", new() { ["did"] = did, ["n"] = index.ToString() }, ct: ct);

    public async Task<PanLink> PanLinkAsync(int id, CancellationToken ct = default) {
        var r = await GetAsync<PanLink>("api/pan_get", new() { ["id"] = id.ToString() }, ct: ct);
        return r.Data;
    }

    /// <summary>
    /// Quality, episode and remark are sent only when not blank, and sub is sent as "1" only when
    /// true. A 200 reply with null data is allowed and becomes an empty PanSubmitResult.
    /// </summary>
    public async Task<(string Message, PanSubmitResult Data)> PanSubmitAsync(string did, string text, string quality = "", string episode = "", bool sub = false, string remark = "", CancellationToken ct = default) {
        var form = new Dictionary<string, string> { ["did"] = did, ["url"] = text };
        if (!string.IsNullOrWhiteSpace(quality)) form["quality"] = quality;
        if (!string.IsNullOrWhiteSpace(episode)) form["episode"] = episode;
        if (!string.IsNullOrWhiteSpace(remark)) form["remark"] = remark;
        if (sub) form["sub"] = "1";
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl("api/pan_submit")) {
            Content = new FormUrlEncodedContent(form)
        };
        if (!string.IsNullOrEmpty(Token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
        using var response = await SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        var env = ParseEnvelope<PanSubmitResult>(body);
        if (env.Code != 200) throw new ApiException(env.Code, env.Message ?? L10nFns.L("投稿失败"));
        // Runs only after a 200 reply. It removes the cached api/item entry for this did under the
        // current lang key, so the next read of that item goes to the server.
        DiskCache.Shared.Remove(CacheKey("api/item", new() { ["did"] = did }));
        return (env.Message ?? "", env.Data ?? new PanSubmitResult());
    }

    public Task<string> PanReportAsync(int id, int reason, CancellationToken ct = default)
        => PostMessageAsync("api/pan_report", new() { ["id"] = id.ToString(), ["reason"] = reason.ToString() }, ct);

    /// <summary>
    /// If PostMessageAsync throws, the cached item entry is left in place.
    /// </summary>
    public async Task<string> PanDeleteAsync(int id, string did, CancellationToken ct = default) {
        var msg = await PostMessageAsync("api/pan_del", new() { ["id"] = id.ToString() }, ct);
        DiskCache.Shared.Remove(CacheKey("api/item", new() { ["did"] = did }));
        return msg;
    }

    /// <summary>
    /// After a successful reply, the cached api/item entry for this did is dropped, as in
    /// PanSubmitAsync.
    /// </summary>
    public async Task<TorrentRes> ResAsync(string did, int index, uint type = 0, CancellationToken ct = default) {
        var q = new Dictionary<string, string> { ["did"] = did, ["n"] = index.ToString(), ["type"] = type.ToString() };
        var r = await GetAsync<TorrentRes>("api/res", q, ct: ct);
        DiskCache.Shared.Remove(CacheKey("api/item", new() { ["did"] = did }));
        return r.Data;
    }

    // ---- 版本更新 ----

    /// <summary>查询更新信息（_= 时间戳绕过此端点的旧缓存）。</summary>
    public async Task<UpdateInfo?> CheckUpdateAsync(int build, CancellationToken ct = default) {
        // The meta value is discarded. Parse already rejects null data, so a returned value is
        // never null even though the return type allows it.
        var (data, _) = await GetAsync<UpdateInfo>("api/update",
            new() { ["platform"] = GalmeZo.Store.AppPlatform.Name, ["build"] = build.ToString(),
                    ["_"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() }, ct: ct);
        return data;
    }

    /// <summary>
    /// Returns the raw body with no envelope parsing and no status check. The token argument
    /// travels as a query parameter, separate from the bearer Token header.
    /// </summary>
    public async Task<string> PlayScriptAsync(string did, string token, long expired, CancellationToken ct = default) {
        var url = BuildUrl("user/requestmpd", new() { ["did"] = did, ["token"] = token, ["expired"] = expired.ToString() });
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(Token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
        using var response = await SendAsync(request, ct);
        return await response.Content.ReadAsStringAsync(ct);
    }

    // ---- 账户 ----

    public async Task<LoginResult> LoginAsync(string account, string password, string? cid = null, string? captcha = null, CancellationToken ct = default) {
        // The cid and captcha are added only when both are non-null; LoginCaptchaAsync fetches the
        // image for a cid. This method does not set Token.
        var form = new Dictionary<string, string> { ["mobile_email"] = account, ["password"] = password };
        if (cid != null && captcha != null) {
            form["cid"] = cid;
            form["captcha"] = captcha;
        }
        var r = await PostAsync<LoginResult>("api/login", form, ct);
        return r.Data;
    }

    /// <summary>
    /// No bearer header is sent. A non-success status throws with that status code; otherwise the
    /// raw image bytes are returned.
    /// </summary>
    public async Task<byte[]> LoginCaptchaAsync(string cid, CancellationToken ct = default) {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl("api/login_captcha", new() { ["cid"] = cid }));
        using var response = await SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, L10nFns.L("验证码获取失败"));
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<User> MeAsync(CancellationToken ct = default) {
        var r = await GetAsync<User>("api/me", ct: ct);
        return r.Data;
    }

    public async Task<WebCookie> WebCookieAsync(CancellationToken ct = default) {
        var r = await GetAsync<WebCookie>("api/web_cookie", ct: ct);
        return r.Data;
    }

    public Task<(List<BbsPost> Data, Meta? Meta)> BbsListAsync(string filter = "", int page = 1, CancellationToken ct = default) {
        var q = new Dictionary<string, string> { ["page"] = page.ToString() };
        if (!string.IsNullOrEmpty(filter)) q["filter"] = filter;
        return GetAsync<List<BbsPost>>("api/bbs_list", q, ct: ct);
    }

    public async Task<BbsPost> BbsItemAsync(string did, CancellationToken ct = default) {
        var r = await GetAsync<BbsPost>("api/bbs_item", new() { ["did"] = did }, ct: ct);
        return r.Data;
    }

    public async Task<BbsLikeResult> BbsLikeAsync(string did, string action, CancellationToken ct = default) {
        var r = await PostAsync<BbsLikeResult>("api/bbs_like", new() { ["did"] = did, ["action"] = action }, ct);
        return r.Data;
    }

    public async Task<SignStatus> SignStatusAsync(CancellationToken ct = default) {
        var r = await GetAsync<SignStatus>("api/sign_status", ct: ct);
        return r.Data;
    }

    public async Task<SignResult> SignAsync(CancellationToken ct = default) {
        // Posts an empty form, so the body carries no fields.
        var r = await PostAsync<SignResult>("api/sign", new(), ct);
        return r.Data;
    }

    public Task<(List<GoldLog> Data, Meta? Meta)> GoldLogAsync(int page, CancellationToken ct = default)
        => GetAsync<List<GoldLog>>("api/gold_log", new() { ["page"] = page.ToString() }, ct: ct);

    public async Task<List<WatchingItem>> WatchingAsync(CancellationToken ct = default) {
        var r = await GetAsync<List<WatchingItem>>("api/watching", ct: ct);
        return r.Data;
    }

    public async Task<UnreadCount> UnreadAsync(CancellationToken ct = default) {
        var r = await GetAsync<UnreadCount>("api/unread", ct: ct);
        return r.Data;
    }

    public async Task<MessageData> MessagesAsync(string tab, string type, int page = 1, CancellationToken ct = default) {
        var r = await GetAsync<MessageData>("api/messages", new() { ["tab"] = tab, ["type"] = type, ["page"] = page.ToString() }, ct: ct);
        return r.Data;
    }

    /// <summary>
    /// The "_" timestamp makes each URL unique. The scale defaults to 2, and no bearer header is
    /// sent.
    /// </summary>
    public async Task<byte[]> CaptchaAsync(int scale = 2, CancellationToken ct = default) {
        var q = new Dictionary<string, string> { ["_"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), ["scale"] = scale.ToString() };
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUrl("api/captcha", q));
        using var response = await SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, L10nFns.L("验证码获取失败"));
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task UpdateNicknameAsync(string nickname, string code, CancellationToken ct = default) {
        // The result is discarded, but Parse still requires code 200 and non-null data, or it
        // throws.
        await PostAsync<object>("api/nickname", new() { ["nickname"] = nickname, ["code"] = code }, ct);
    }

    /// <summary>
    /// 上传头像：以 multipart 表单发送图片，返回服务端给出的头像地址。
    /// </summary>
    public async Task<string> UploadPhotoAsync(string filePath, CancellationToken ct = default) {
        // The whole file is read into memory. The lowercased extension chooses the MIME type, so
        // "a.PNG" gives image/png, while "a.jpg" or "a.bmp" falls back to image/jpeg.
        var bytes = await File.ReadAllBytesAsync(filePath, ct);
        var ext = Path.GetExtension(filePath).ToLowerInvariant().TrimStart('.');
        var mime = ext switch { "png" => "image/png", "gif" => "image/gif", "webp" => "image/webp", _ => "image/jpeg" };
        using var content = new MultipartFormDataContent();
        var part = new ByteArrayContent(bytes);
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
        // The image is sent as form field "image" under the file's own name.
        content.Add(part, "image", Path.GetFileName(filePath));
        using var request = new HttpRequestMessage(HttpMethod.Post, BuildUrl("api/photo_upload")) { Content = content };
        if (!string.IsNullOrEmpty(Token)) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
        using var response = await SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // Parse throws on an error envelope, so only a successful reply's PhotoUrl is returned.
        return Parse<PhotoResult>(body).Data.PhotoUrl;
    }

    /// <summary>
    /// The bt value is posted as a form field, and the data of the 200 reply is returned.
    /// </summary>
    public async Task<ExchangeResult> ExchangeVipAsync(int bt, CancellationToken ct = default) {
        var r = await PostAsync<ExchangeResult>("api/vip_exchange", new() { ["bt"] = bt.ToString() }, ct);
        return r.Data;
    }
}
