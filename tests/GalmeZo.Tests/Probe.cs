using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace GalmeZo.Tests;

/// <summary>Reads what a built view shows, for the tests.</summary>
public static class Probe
{
    public static List<string> Texts(ILogical root) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    public static bool Shows(ILogical root, string text) => Texts(root).Any(t => t.Contains(text));
}
