using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace GalmeZo.Views;

/// <summary>各页面共用的小部件：加载/空/错误占位、标题、标签、按钮。</summary>
public static class Ui
{
    /// <summary>
    /// While the pointer is over target its background follows key. The hover binding sits above
    /// local values, so leaving gives back whatever was there before (a brush or a Dyn binding).
    /// </summary>
    public static void Hover(Border target, string key)
    {
        IDisposable? hover = null;
        target.PointerEntered += (_, _) =>
        {
            hover?.Dispose();
            hover = target.Bind(Border.BackgroundProperty, target.GetResourceObservable(key), BindingPriority.Animation);
        };
        target.PointerExited += (_, _) => { hover?.Dispose(); hover = null; };
    }

    public static Control Loading(string text) => new StackPanel
    {
        Spacing = 10, Margin = new Thickness(40),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new ProgressBar { IsIndeterminate = true, Width = 160 }.Dyn(ProgressBar.ForegroundProperty, "accent"),
            new TextBlock { Text = L10nFns.L(text), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center }
                .Dyn(TextBlock.ForegroundProperty, "textDim"),
        },
    };

    public static Control Empty(string text) => new TextBlock
    {
        Text = text, FontSize = 14, Margin = new Thickness(40), TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    }.Dyn(TextBlock.ForegroundProperty, "textFaint");

    public static Control Error(string message, Action retry)
    {
        var button = Button(L10nFns.L("重试"), retry);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        return new StackPanel
        {
            Spacing = 12, Margin = new Thickness(40), MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = message, FontSize = 13.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center }
                    .Dyn(TextBlock.ForegroundProperty, "error"),
                button,
            },
        };
    }

    public static Control SectionHeader(string title) => new TextBlock
    {
        Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold,
    }.Dyn(TextBlock.ForegroundProperty, "text");

    public static Control Chip(string text, bool selected, Action onClick)
    {
        var chip = new Border
        {
            Padding = new Thickness(12, 4), CornerRadius = new CornerRadius(14),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new TextBlock { Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center }
                .Dyn(TextBlock.ForegroundProperty, selected ? "onAccent" : "textDim"),
        }.Dyn(Border.BackgroundProperty, selected ? "accent" : "surface2");
        if (!selected) Hover(chip, "border");
        chip.PointerPressed += (_, _) => onClick();
        return chip;
    }

    /// <summary>Content is always a TextBlock, so callers can restyle or relabel it. primary and filled look the same.</summary>
    public static Button Button(string text, Action onClick, bool primary = false, bool filled = false)
    {
        var accent = primary || filled;
        var button = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 13 }.Dyn(TextBlock.ForegroundProperty, accent ? "onAccent" : "text"),
            Padding = new Thickness(14, 6), CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
        }
            .Dyn(Avalonia.Controls.Button.BackgroundProperty, accent ? "accent" : "surface2")
            .Dyn(Avalonia.Controls.Button.BorderBrushProperty, accent ? "accent" : "border");
        // Fluent repaints the presenter on hover; keep it on the palette instead.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension(accent ? "accent" : "border")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension(accent ? "accent" : "textFaint")),
            },
        });
        button.Click += (_, _) => onClick();
        return button;
    }

    public static string DateText(long unixSeconds, string format = "yyyy-MM-dd") =>
        DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString(format);
}
