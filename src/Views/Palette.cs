using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace GalmeZo.Views;

/// <summary>主题色板：每个键一套浅色、一套深色，装进 Application 的主题字典。</summary>
public static class Palette
{
    // key, light ARGB, dark ARGB
    private static readonly (string Key, uint Light, uint Dark)[] Entries =
    [
        ("bg",            0xFFF4F5F7, 0xFF0E0F11),
        ("surface",       0xFFFFFFFF, 0xFF17191C),
        ("surface2",      0xFFECEEF1, 0xFF202327),
        ("text",          0xFF1A1C1F, 0xFFE8EAED),
        ("textDim",       0xFF565C64, 0xFFA4A9B0),
        ("textFaint",     0xFF8B9199, 0xFF6C727A),
        ("accent",        0xFF1E9E5A, 0xFF3DD68C),
        ("accentDim",     0x261E9E5A, 0x2E3DD68C),
        ("onAccent",      0xFFFFFFFF, 0xFF04140B),
        ("border",        0xFFD8DCE1, 0xFF2E3237),
        ("borderSoft",    0xFFE7E9EC, 0xFF23262A),
        ("warn",          0xFFC27608, 0xFFF2A93B),
        ("error",         0xFFD4373A, 0xFFF0605D),
        ("info",          0xFF2470C4, 0xFF5AA9F5),
        ("navNew",        0xFFE0561A, 0xFFFF8A4C),
        ("metaLink",      0xFF2467B0, 0xFF6DB3FA),
        ("metaLinkHover", 0xFF17497F, 0xFFA3CEFC),
        ("copiedBg",      0x261E9E5A, 0x333DD68C),
        ("copiedText",    0xFF167A45, 0xFF5EE3A2),
    ];

    public static void Install(Application app)
    {
        var light = new ResourceDictionary();
        var dark = new ResourceDictionary();
        foreach (var (key, l, d) in Entries)
        {
            light[key] = new SolidColorBrush(Color.FromUInt32(l));
            dark[key] = new SolidColorBrush(Color.FromUInt32(d));
        }
        app.Resources.ThemeDictionaries[ThemeVariant.Light] = light;
        app.Resources.ThemeDictionaries[ThemeVariant.Dark] = dark;
    }

    /// <summary>A colour that ignores the theme, e.g. Fixed(0xF5C518) or Fixed(0x000000, 0.72).</summary>
    public static Color Fixed(uint rgb, double alpha = 1.0) =>
        Color.FromArgb((byte)Math.Round(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
}

public static class PaletteExtensions
{
    /// <summary>Binds property to the theme resource key; a later call replaces the earlier binding.</summary>
    public static T Dyn<T>(this T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        target.Bind(property, new DynamicResourceExtension(key));
        return target;
    }
}

/// <summary>海报卡片上的固定配色（压在图片上，不随主题变）。</summary>
public static class CardStyle
{
    public static Color Score => Palette.Fixed(0xF5C518);
    public static Color YearText => Palette.Fixed(0xFFFFFF, 0.92);
    public static Color ChipBg => Palette.Fixed(0x000000, 0.62);
}
