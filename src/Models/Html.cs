using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalmeZo.Models;

/// <summary>
/// 把简介的 HTML 拆成按顺序排列的文字片段和图片地址：去掉标签、解码实体，
/// 段落之间最多保留一个空行。
/// </summary>
public static class Html
{
    public enum SegmentKind
    {
        Text,
        Image,
    }

    private static readonly Regex ImgTag = new("<img[^>]*?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ImgSrc = new("src\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex LineBreak = new("<br\\s*/?>|</p>|</div>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyTag = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex ExtraBlankLines = new("\\n{3,}", RegexOptions.Compiled);

    /// <summary>按位置顺序返回文字片段和图片 src。</summary>
    public static List<(SegmentKind, string)> Segments(string? html)
    {
        var result = new List<(SegmentKind, string)>();
        // Null, empty or whitespace-only input gives an empty list.
        if (string.IsNullOrWhiteSpace(html)) return result;

        var cursor = 0;
        // Text between images is emitted before each image, so the segments keep the order of the
        // source.
        foreach (Match m in ImgTag.Matches(html))
        {
            AddText(result, html[cursor..m.Index]);
            var src = ImgSrc.Match(m.Value);
            if (src.Success)
            {
                // The src value is HTML-decoded, for example &amp; becomes &, so the address can
                // be used directly. An image tag without a usable src adds no segment.
                var url = System.Net.WebUtility.HtmlDecode(src.Groups[1].Value)!.Trim();
                if (url.Length > 0) result.Add((SegmentKind.Image, url));
            }
            // Move past the whole img tag so that it never reaches the text stripping.
            cursor = m.Index + m.Length;
        }
        // The text after the last image, or the whole input when there are no images.
        AddText(result, html[cursor..]);
        return result;
    }

    /// <summary>整段简介的纯文本：只取文字片段，以换行连接。</summary>
    public static string PlainText(string? html)
    {
        var parts = new List<string>();
        foreach (var (kind, value) in Segments(html))
            if (kind == SegmentKind.Text) parts.Add(value);
        return string.Join("\n", parts);
    }

    private static void AddText(List<(SegmentKind, string)> result, string raw)
    {
        // Breaks must become newlines before the tags are removed, or the paragraph boundaries
        // would be lost.
        var s = LineBreak.Replace(raw, "\n");
        s = AnyTag.Replace(s, "");
        // Decode only after stripping tags, so an encoded &lt; decodes to text and is never
        // removed as a tag.
        s = System.Net.WebUtility.HtmlDecode(s)!;
        s = s.Replace("\r\n", "\n").Replace('\r', '\n');
        // Runs of three or more newlines become two. For example, "a\n\n\n\nb" becomes "a\n\nb".
        // Text that is empty after trimming adds no segment.
        s = ExtraBlankLines.Replace(s, "\n\n").Trim();
        if (s.Length > 0) result.Add((SegmentKind.Text, s));
    }
}
