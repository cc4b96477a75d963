// Stand-in for the GalmeZo film/torrent site (a local stand-in, not the real service): the files it
// makes itself — placeholder and captcha PNGs, .torrent files in bencode, the update package.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Site;

public static class Media
{
    // ---- PNG ----

    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static uint Crc(byte[] data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(BigEndian((uint)data.Length));
        s.Write(body);
        s.Write(BigEndian(Crc(body)));
    }

    static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    /// <summary>An 8-bit RGB PNG; pixel gives 0xRRGGBB for (x, y).</summary>
    public static byte[] Png(int w, int h, Func<int, int, int> pixel)
    {
        var raw = new byte[h * (1 + w * 3)];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var rgb = pixel(x, y);
                var i = y * (1 + w * 3) + 1 + x * 3;
                raw[i] = (byte)(rgb >> 16); raw[i + 1] = (byte)(rgb >> 8); raw[i + 2] = (byte)rgb;
            }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) zs.Write(raw);
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", [.. BigEndian((uint)w), .. BigEndian((uint)h), 8, 2, 0, 0, 0]);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static readonly int[] Palette = [0x5B7DB1, 0x7A9E7E, 0xB5838D, 0xC9A66B, 0x6D6A8A, 0x4F8A8B, 0xA26769, 0x8E9AAF];

    /// <summary>A blank placeholder: one colour picked from the name, a poster or (for "still-…") a 16:9 still.</summary>
    public static byte[] Placeholder(string name)
    {
        var colour = Palette[(int)(Crc(Encoding.UTF8.GetBytes(name)) % (uint)Palette.Length)];
        var (w, h) = name.StartsWith("still-") ? (640, 360) : (300, 444);
        return Png(w, h, (_, _) => colour);
    }

    // A 3×5 bitmap font for the digits 0–9, row by row.
    static readonly string[] Digits =
    [
        "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001",
        "111100111001111", "111100111101111", "111001010010010", "111101111101111", "111101111001111",
    ];

    /// <summary>Draws the code's digits in the bitmap font, each a little up or down, over speckles.</summary>
    public static byte[] Captcha(string code, int scale = 1)
    {
        var cell = 5 * Math.Clamp(scale, 1, 4);
        var w = (code.Length * 4 + 7) * cell;
        var h = 8 * cell;
        var shift = code.Select(_ => RandomNumberGenerator.GetInt32(0, cell * 2)).ToArray();
        var seed = RandomNumberGenerator.GetInt32(int.MaxValue);
        return Png(w, h, (x, y) =>
        {
            var d = (x / cell - 3) / 4;
            var col = (x / cell - 3) % 4 - 1;
            if (x >= 3 * cell && d < code.Length && col >= 0)
            {
                var row = (y - cell - shift[d]) / cell;
                if (y - cell - shift[d] >= 0 && row < 5 && Digits[code[d] - '0'][row * 3 + col] == '1') return 0x2B3A67;
            }
            return (x * 7919 + y * 104729 + seed) % 23 == 0 ? 0x9AA5B1 : 0xEEF1F5;
        });
    }

    // ---- sizes ----

    public static long ParseSize(string text)
    {
        var m = Regex.Match(text, @"([\d.]+)\s*([KMGT]?B)", RegexOptions.IgnoreCase);
        if (!m.Success) return 0;
        var unit = m.Groups[2].Value.ToUpperInvariant() switch { "KB" => 1L << 10, "MB" => 1L << 20, "GB" => 1L << 30, "TB" => 1L << 40, _ => 1L };
        return (long)(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * unit);
    }

    public static string FormatSize(long bytes) => bytes switch
    {
        >= 1L << 30 => (bytes / (double)(1L << 30)).ToString("0.#", CultureInfo.InvariantCulture) + " GB",
        >= 1L << 20 => (bytes / (double)(1L << 20)).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        >= 1L << 10 => (bytes / (double)(1L << 10)).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
        _ => bytes + " B",
    };

    // ---- torrents ----

    /// <summary>
    /// The files inside a torrent, all under a folder named after it: one file per episode for
    /// "第1-12集" / "全20集" / "第5集", otherwise the film and its subtitle.
    /// </summary>
    public static List<(string Path, long Size)> Files(TitleRec t, TorrentRec r)
    {
        var total = ParseSize(r.Size);
        var m = Regex.Match(r.Name, @"第(\d+)(?:-(\d+))?集|全(\d+)集");
        if (!m.Success)
        {
            const long sub = 86 * 1024;
            return [($"{r.Name}/{r.Name}.mkv", total - sub), ($"{r.Name}/Subs/{t.Title}.简体中文.srt", sub)];
        }
        var (from, to) = m.Groups[3].Success ? (1, int.Parse(m.Groups[3].Value))
            : (int.Parse(m.Groups[1].Value), m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : int.Parse(m.Groups[1].Value));
        var n = to - from + 1;
        return Enumerable.Range(from, n)
            .Select(e => ($"{r.Name}/{t.Title}.E{e:D2}.mkv", total / n + (e == to ? total % n : 0)))
            .ToList();
    }

    public static byte[] Bencode(object o)
    {
        var s = new MemoryStream();
        Encode(s, o);
        return s.ToArray();
    }

    static void Encode(Stream s, object o)
    {
        switch (o)
        {
            case long or int:
                s.Write(Encoding.ASCII.GetBytes($"i{o}e"));
                break;
            case string text:
                Encode(s, Encoding.UTF8.GetBytes(text));
                break;
            case byte[] bytes:
                s.Write(Encoding.ASCII.GetBytes(bytes.Length + ":"));
                s.Write(bytes);
                break;
            case IDictionary<string, object> dict:
                s.WriteByte((byte)'d');
                foreach (var key in dict.Keys.OrderBy(k => k, StringComparer.Ordinal)) { Encode(s, key); Encode(s, dict[key]); }
                s.WriteByte((byte)'e');
                break;
            case System.Collections.IEnumerable list:
                s.WriteByte((byte)'l');
                foreach (var item in list) Encode(s, item);
                s.WriteByte((byte)'e');
                break;
        }
    }

    /// <summary>
    /// The info dictionary of a multi-file torrent. Piece hashes come from the torrent's identity
    /// (the stand-in has no real content), with a piece length that keeps them under ~2000.
    /// </summary>
    public static Dictionary<string, object> Info(TitleRec t, TorrentRec r)
    {
        var files = Files(t, r);
        var total = files.Sum(f => f.Size);
        long piece = 256 * 1024;
        while (total / piece > 2000) piece *= 2;
        var count = (int)((total + piece - 1) / piece);
        var pieces = new byte[count * 20];
        for (var i = 0; i < count; i++) SHA1.HashData(Encoding.UTF8.GetBytes($"{t.Did}/{r.Name}/{i}")).CopyTo(pieces, i * 20);
        return new()
        {
            ["name"] = r.Name,
            ["piece length"] = piece,
            ["pieces"] = pieces,
            ["files"] = files.Select(f => new Dictionary<string, object>
            {
                ["length"] = f.Size,
                ["path"] = f.Path.Split('/').Skip(1).ToList(),
            }).ToList(),
        };
    }

    public static string InfoHash(TitleRec t, TorrentRec r) => Convert.ToHexStringLower(SHA1.HashData(Bencode(Info(t, r))));

    public static byte[] TorrentFile(TitleRec t, TorrentRec r, string announce) => Bencode(new Dictionary<string, object>
    {
        ["announce"] = announce,
        ["comment"] = t.Title,
        ["created by"] = "GalmeZo site stand-in",
        ["creation date"] = new DateTimeOffset(SiteState.Today.AddDays(-r.Days), TimeSpan.Zero).ToUnixTimeSeconds(),
        ["info"] = Info(t, r),
    });

    // ---- update package ----

    /// <summary>A shell script of exactly size bytes: a few lines that print the version, then comment padding.</summary>
    public static byte[] Package(string version, long size)
    {
        var sb = new StringBuilder($"#!/bin/sh\n# GalmeZo {version}: package made by the site stand-in (not a real build)\necho \"GalmeZo {version}\"\nexit 0\n");
        while (sb.Length < size) sb.Append(sb.Length + 64 <= size ? "#" + new string('=', 62) + "\n" : new string('#', (int)(size - sb.Length)));
        return Encoding.ASCII.GetBytes(sb.ToString()[..(int)size]);
    }
}
