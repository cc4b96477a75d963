using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Platform;
using GalmeZo.Store;

namespace GalmeZo;

/// <summary>界面语言：简体中文就是源字符串，繁体与英文查 Assets/l10n 下的表。</summary>
public static class L10n
{
    public static IReadOnlyList<string> All { get; } = ["zh-Hans", "zh-Hant", "en"];

    private static string? _current;
    private static Dictionary<string, string>? _table;
    /// <summary>带 {0}、{1}… 的键转成的匹配式，长的先试。</summary>
    private static List<(Regex Key, string Text)>? _patterns;

    /// <summary>首次读取时沿用上次保存的语言。</summary>
    public static string Current => _current ??= Load(AppSettings.Shared.Language);

    /// <summary>接口的 lang 参数；简体不传。</summary>
    public static string? ApiParam => Current == "zh-Hans" ? null : Current;

    public static string Name(string lang) => lang switch { "zh-Hant" => "繁體中文", "en" => "English", _ => "简体中文" };

    public static string Short(string lang) => lang switch { "zh-Hant" => "繁", "en" => "EN", _ => "简" };

    public static void Set(string lang)
    {
        AppSettings.Shared.Language = lang;
        AppSettings.Shared.Save();
        _current = Load(lang);
    }

    /// <summary>先查整句；查不到再试带值的键，把匹配到的值填进译文。</summary>
    public static string T(string s)
    {
        if (Current == "zh-Hans") return s;
        if (_table!.TryGetValue(s, out var t)) return t;
        foreach (var (key, text) in _patterns!)
            if (key.Match(s) is { Success: true } m)
                return string.Format(text, Enumerable.Range(0, m.Groups.Count - 1).Select(i => (object)m.Groups["v" + i].Value).ToArray());
        return s;
    }

    private static string Load(string? lang)
    {
        lang = lang is "zh-Hant" or "en" ? lang : "zh-Hans";
        _table = null;
        if (lang != "zh-Hans")
        {
            using var stream = AssetLoader.Open(new Uri($"avares://GalmeZo/Assets/l10n/{lang}.json"));
            _table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
            _patterns = _table.Where(p => p.Key.Contains("{0}")).OrderByDescending(p => p.Key.Length)
                .Select(p => (new Regex("^" + Regex.Replace(Regex.Escape(p.Key), @"\\\{(\d+)}", "(?<v$1>.*)") + "$", RegexOptions.Singleline), p.Value))
                .ToList();
        }
        return lang;
    }
}
