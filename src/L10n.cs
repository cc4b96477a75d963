using System.Text.Json;
using Avalonia.Platform;
using GalmeZo.Store;

namespace GalmeZo;

/// <summary>界面语言：简体中文就是源字符串，繁体与英文查 Assets/l10n 下的表。</summary>
public static class L10n
{
    public static IReadOnlyList<string> All { get; } = ["zh-Hans", "zh-Hant", "en"];

    private static string? _current;
    private static Dictionary<string, string>? _table;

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

    public static string T(string s) => Current != "zh-Hans" && _table!.TryGetValue(s, out var t) ? t : s;

    private static string Load(string? lang)
    {
        lang = lang is "zh-Hant" or "en" ? lang : "zh-Hans";
        _table = null;
        if (lang != "zh-Hans")
        {
            using var stream = AssetLoader.Open(new Uri($"avares://GalmeZo/Assets/l10n/{lang}.json"));
            _table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        }
        return lang;
    }
}
