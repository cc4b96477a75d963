/*
 * Builds a small clickable text link. The label takes the metaLink color key and switches to
 * metaLinkHover with an underline while the pointer is over it. The callback runs on pointer
 * press.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace GalmeZo.Views;

/// <summary>"仅查看数" 的蓝色可点击迷你链接 —— 对齐 macOS MetaLink。</summary>
public sealed class MetaLink : UserControl
{
    public MetaLink(string text, Action onClick)
    {
        var label = new TextBlock { Text = text, FontSize = 13.5 }
            .Dyn(TextBlock.ForegroundProperty, "metaLink");
        Content = label;
        Cursor = new Cursor(StandardCursorType.Hand);
        PointerEntered += (_, _) =>
        {
            label.Dyn(TextBlock.ForegroundProperty, "metaLinkHover");
            label.TextDecorations = TextDecorations.Underline;
        };
        PointerExited += (_, _) =>
        {
            label.Dyn(TextBlock.ForegroundProperty, "metaLink");
            label.TextDecorations = null;
        };
        // This fires on press rather than release, so dragging away afterwards does not cancel it.
        PointerPressed += (_, _) => onClick();
    }
}
