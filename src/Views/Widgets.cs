using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalmeZo.Models;

namespace GalmeZo.Views;

/// <summary>Keeps the poster ratio 500:739 (width:height); the height follows the given width.</summary>
public sealed class AspectBox : Decorator
{
    private static Size Fit(double width) => new(width, width * 739 / 500);

    protected override Size MeasureOverride(Size available)
    {
        var size = Fit(double.IsInfinity(available.Width) ? 0 : available.Width);
        Child?.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = Fit(finalSize.Width);
        Child?.Arrange(new Rect(size));
        return size;
    }
}

/// <summary>翻页条：上一页 / 页码 / 下一页；只有一页或没有分页信息时隐藏。</summary>
public sealed class Pager : StackPanel
{
    public Pager(Meta? meta, int page, Action<int> onPage)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        HorizontalAlignment = HorizontalAlignment.Center;
        Margin = new Thickness(0, 8);
        var pages = meta?.Pages ?? 0;
        IsVisible = pages > 1;
        if (!IsVisible) return;

        var prev = Ui.Button(L10nFns.L("上一页"), () => onPage(page - 1));
        prev.IsEnabled = page > 1;
        Children.Add(prev);
        // First, last and two either side of the current page; gaps become "…".
        var last = 0;
        for (var p = 1; p <= pages; p++)
        {
            if (p != 1 && p != pages && Math.Abs(p - page) > 2) continue;
            if (p - last > 1)
                Children.Add(new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "textFaint"));
            var target = p;
            var chip = Ui.Chip(p.ToString(), p == page, () => { if (target != page) onPage(target); });
            chip.VerticalAlignment = VerticalAlignment.Center;
            Children.Add(chip);
            last = p;
        }
        var next = Ui.Button(L10nFns.L("下一页"), () => onPage(page + 1));
        next.IsEnabled = page < pages;
        Children.Add(next);
    }
}

/// <summary>细进度条：底轨加已完成部分，Value 取 0–1。</summary>
public sealed class SeekBar : Panel
{
    private readonly Border _track = new Border().Dyn(Border.BackgroundProperty, "border");
    private readonly Border _fill = new Border().Dyn(Border.BackgroundProperty, "accent");
    private double _value;

    public SeekBar() => Children.AddRange([_track, _fill]);

    /// <summary>A bar that is not interactive lets pointer input pass through.</summary>
    public bool Interactive { get => IsHitTestVisible; set => IsHitTestVisible = value; }

    public double Value
    {
        get => _value;
        set { _value = Math.Clamp(value, 0, 1); InvalidateArrange(); }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var radius = new CornerRadius(finalSize.Height / 2);
        _track.CornerRadius = _fill.CornerRadius = radius;
        _track.Arrange(new Rect(finalSize));
        _fill.Arrange(new Rect(0, 0, finalSize.Width * _value, finalSize.Height));
        return finalSize;
    }
}
