using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;

namespace GalmeZo.Tests;

/// <summary>Drives built views for the tests: waits for async loads, clicks buttons, presses bordered rows and chips.</summary>
public static class Act
{
    public static async Task Until(Func<bool> done, int ms = 10000)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("condition not met in " + ms + " ms");
            await Task.Delay(20);
        }
    }

    public static Button Button(ILogical root, string label) => root.GetLogicalDescendants().OfType<Button>()
        .First(b => (b.Content is TextBlock t ? t.Text : b.Content as string) == label);

    public static void Click(ILogical root, string label) =>
        Button(root, label).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>Left press and release over the visible TextBlock showing text, as a mouse click would.</summary>
    public static void Press(Window window, string text)
    {
        window.UpdateLayout();
        var block = window.GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text == text && t.IsEffectivelyVisible);
        var point = block.TranslatePoint(new Point(2, block.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }
}
