/*
 * Builds one card for a shared cloud-drive item: a header of badges, remark and action buttons,
 * then a line of uploader, time and take count. A fetched link is appended below as an extra row.
 * Buttons call ApiClient.Shared to get the link, report the item or delete it. Every result or
 * error lands in the one _note text. After a delete, the onChanged callback lets the owner
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GalmeZo.Models;
using GalmeZo.Network;

namespace GalmeZo.Views;

/// <summary>网盘首页卡片 —— 对齐 macOS PanCard。</summary>
public sealed class PanCard : UserControl
{
    /// <summary>
    /// This is passed with the item id to PanDeleteAsync and is used nowhere else in the card.
    /// </summary>
    private readonly string _did;
    private readonly PanItem _item;
    private readonly Func<Task> _onChanged;
    private readonly StackPanel _box;
    /// <summary>
    /// This is the status line beside the tag line. Fetch, report, delete and open failures all
    /// overwrite its text and color, so only the latest message shows.
    /// </summary>
    private readonly TextBlock _note;
    /// <summary>
    /// Kept so that ShowLink can remove the previous link row before adding a new one.
    /// </summary>
    private Border? _linkRow;

    public PanCard(string did, PanItem item, Func<Task> onChanged)
    {
        _did = did;
        _item = item;
        _onChanged = onChanged;
        // Status 1 is the only normal state. It keeps full opacity, the soft border, and the fetch
        // and report buttons.
        bool normal = item.Status == 1;

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        meta.Children.Add(Badge(item.PanName, PanColor(item.Pan)));
        if (!string.IsNullOrEmpty(item.Quality)) meta.Children.Add(Plain(item.Quality, 12.5, "text", mono: true));
        if (!string.IsNullOrEmpty(item.Episode)) meta.Children.Add(Plain(item.Episode, 12.5, "textDim"));
        if (!string.IsNullOrEmpty(item.SizeText)) meta.Children.Add(Plain(item.SizeText, 12.5, "warn"));
        if (item.HasSub) meta.Children.Add(Badge(L10nFns.L("中字"), "accent"));
        // Status 0 gets a warn badge and -1 an error badge. Any other value besides 1 gets no
        // badge but is still dimmed.
        if (item.Status == 0) meta.Children.Add(Badge(L10nFns.L("待复核，仅你可见"), "warn"));
        else if (item.Status == -1) meta.Children.Add(Badge(L10nFns.L("已驳回"), "error"));

        var remark = new TextBlock
        {
            Text = item.Remark,
            FontSize = 12.5,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = !string.IsNullOrEmpty(item.Remark),
        }.Dyn(TextBlock.ForegroundProperty, "textDim");
        // The remark is trimmed to one line with an ellipsis, so the tooltip carries the full
        // text.
        if (!string.IsNullOrEmpty(item.Remark)) ToolTip.SetTip(remark, item.Remark);

        // Auto,*,Auto keeps the badges and buttons at natural width, while the remark fills and
        // trims to whatever space is left between them.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(meta, 0);
        Grid.SetColumn(remark, 1);
        header.Children.Add(meta);
        header.Children.Add(remark);
        var actions = Actions(normal);
        Grid.SetColumn(actions, 2);
        header.Children.Add(actions);

        var tags = new List<string>();
        if (!string.IsNullOrEmpty(item.Nickname)) tags.Add(item.Nickname);
        if (!string.IsNullOrEmpty(item.Created)) tags.Add(item.Created);
        // Empty parts are skipped. With nickname "a", no date and ClickNum 3, the line is "a",
        // then " · ", then the count text. A ClickNum of 0 adds nothing.
        if (item.ClickNum > 0) tags.Add(L10nFns.L($"{item.ClickNum} 次取用"));
        var sub = new TextBlock { Text = string.Join(" · ", tags), FontSize = 11.5 }
            .Dyn(TextBlock.ForegroundProperty, "textFaint");
        _note = new TextBlock { FontSize = 11.5, Margin = new Thickness(10, 0, 0, 0) }
            .Dyn(TextBlock.ForegroundProperty, "accent");
        var info = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { sub, _note },
        };

        _box = new StackPanel
        {
            Spacing = 6,
            Children = { header, info },
        };
        var border = new Border
        {
            Padding = new Thickness(16, 14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Opacity = normal ? 1 : 0.75,
            Child = _box,
        };
        // The border brush turns warn for every status other than 1, matching the 0.75 opacity set
        // above.
        Content = border
            .Dyn(Border.BackgroundProperty, "surface")
            .Dyn(Border.BorderBrushProperty, normal ? "borderSoft" : "warn");
    }

    /// <summary>
    /// Maps a drive key to a color key. Unknown keys fall back to textDim.
    /// </summary>
    private static string PanColor(string pan) => pan switch
    {
        "quark" => "accent",
        "baidu" => "metaLink",
        "115" => "warn",
        "xunlei" => "info",
        _ => "textDim",
    };

    /// <summary>
    /// Fetch and report appear only for a normal item, and delete only when the item is Mine. A
    /// non-normal item that is not Mine therefore gets an empty bar.
    /// </summary>
    private Control Actions(bool normal)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        if (normal)
        {
            var fetch = new Button
            {
                Content = new TextBlock { Text = L10nFns.L("获取链接"), FontSize = 12 },
                Padding = new Thickness(12, 4),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            fetch.Dyn(Button.BackgroundProperty, "accentDim");
            fetch.Dyn(Button.BorderBrushProperty, "accent");
            fetch.Dyn(Button.ForegroundProperty, "accent");
            // The button itself is passed in so that FetchAsync can disable it and swap its label.
            fetch.Click += async (_, _) => await FetchAsync(fetch);
            bar.Children.Add(fetch);

            var report = new Button
            {
                Content = new TextBlock { Text = L10nFns.L("举报 ▾"), FontSize = 12 },
                Padding = new Thickness(8, 4),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(0),
                Background = null,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            report.Dyn(Button.ForegroundProperty, "textDim");
            var flyout = new MenuFlyout();
            // The reason passed to ReportAsync is the position in this list, 1 to 4.
            foreach (var (name, reason) in new[]
            {
                (L10nFns.L("链接失效"), 1),
                (L10nFns.L("广告引流"), 2),
                (L10nFns.L("诈骗违规"), 3),
                (L10nFns.L("内容不符"), 4),
            })
            {
                var menuItem = new MenuItem { Header = name };
                // Each foreach iteration has its own variables, so each menu item reports its own
                // reason.
                menuItem.Click += async (_, _) => await ReportAsync(reason);
                flyout.Items.Add(menuItem);
            }
            report.Flyout = flyout;
            bar.Children.Add(report);
        }
        if (_item.Mine)
        {
            var delete = new Button
            {
                Content = new TextBlock { Text = L10nFns.L("删除"), FontSize = 12 },
                Padding = new Thickness(8, 4),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(0),
                Background = null,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            delete.Dyn(Button.ForegroundProperty, "error");
            delete.Click += async (_, _) => await DeleteAsync();
            bar.Children.Add(delete);
        }
        return bar;
    }

    /// <summary>
    /// Disables the button and shows a busy label while the link is requested. On success the
    /// button is hidden, so a link is shown at most once per successful fetch. On failure the label
    /// and enabled state are restored and the message goes to _note.
    /// </summary>
    private async Task FetchAsync(Button button)
    {
        if (button.Content is not TextBlock label) return;
        button.IsEnabled = false;
        label.Text = L10nFns.L("获取中…");
        try
        {
            var link = await ApiClient.Shared.PanLinkAsync(_item.Id);
            ShowLink(link);
            button.IsVisible = false;
        }
        catch (Exception ex)
        {
            _note.Text = ex.Message;
            _note.Dyn(TextBlock.ForegroundProperty, "error");
            label.Text = L10nFns.L("获取链接");
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds a row with the URL, the extraction code when there is one, and copy and open buttons,
    /// then appends the row at the bottom of the card.
    /// </summary>
    private void ShowLink(PanLink link)
    {
        // Removing the old row first keeps at most one link row in _box if this runs again.
        if (_linkRow is not null) _box.Children.Remove(_linkRow);
        var url = new TextBlock
        {
            Text = link.Url,
            FontSize = 12,
            FontFamily = FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace"),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }.Dyn(TextBlock.ForegroundProperty, "metaLink");
        var middle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        middle.Children.Add(url);
        if (!string.IsNullOrEmpty(link.Code))
        {
            middle.Children.Add(new TextBlock
            {
                Text = L10nFns.L("提取码 ") + link.Code,
                FontSize = 12,
                FontFamily = FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace"),
                VerticalAlignment = VerticalAlignment.Center,
            }.Dyn(TextBlock.ForegroundProperty, "warn"));
        }
        var copy = LinkButton(L10nFns.L("复制"), "accent");
        copy.Click += async (_, _) =>
        {
            // With no code this copies the bare URL. Otherwise it copies the URL, the code label
            // and the code as one string, so the pasted text carries both.
            string text = string.IsNullOrEmpty(link.Code)
                ? link.Url
                : L10nFns.L(link.Url + " 提取码 " + link.Code);
            var top = TopLevel.GetTopLevel(this);
            // Without a top level or clipboard the copy is skipped, and the label stays as it was.
            if (top?.Clipboard is not { } cb) return;
            await cb.SetTextAsync(text);
            // The label changes only after SetTextAsync completes, and nothing resets it
            // afterwards.
            if (copy.Content is TextBlock block) block.Text = L10nFns.L("已复制");
        };
        var open = LinkButton(L10nFns.L("浏览器打开"), "textDim");
        open.Click += (_, _) =>
        {
            try
            {
                // Only absolute http or https URIs reach the shell. Anything else, such as a
                // relative path or another scheme, is reported in _note instead of being opened.
                if (!Uri.TryCreate(link.Url, UriKind.Absolute, out var uri)
                    || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                {
                    _note.Text = L10nFns.L("打开失败：") + link.Url;
                    _note.Dyn(TextBlock.ForegroundProperty, "error");
                    return;
                }
                // UseShellExecute lets the operating system open the URL with its default handler.
                // AbsoluteUri passes the parsed form, not the raw string.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _note.Text = L10nFns.L("打开失败：") + ex.Message;
                _note.Dyn(TextBlock.ForegroundProperty, "error");
            }
        };
        // The URL column takes the remaining width and trims with an ellipsis, leaving both
        // buttons at natural size.
        var panel = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        Grid.SetColumn(middle, 0);
        Grid.SetColumn(copy, 1);
        Grid.SetColumn(open, 2);
        panel.Children.Add(middle);
        panel.Children.Add(copy);
        panel.Children.Add(open);
        _linkRow = new Border
        {
            Padding = new Thickness(11, 9),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Child = panel,
        }.Dyn(Border.BackgroundProperty, "bg").Dyn(Border.BorderBrushProperty, "border");
        _box.Children.Add(_linkRow);
    }

    private static Button LinkButton(string text, string colorKey)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 12 },
            Padding = new Thickness(8, 2),
            BorderThickness = new Thickness(0),
            Background = null,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Dyn(Button.ForegroundProperty, colorKey);
        return button;
    }

    /// <summary>
    /// The reply string from PanReportAsync is shown as-is in _note in the accent color. The card
    /// is otherwise left unchanged.
    /// </summary>
    private async Task ReportAsync(int reason)
    {
        try
        {
            _note.Text = await ApiClient.Shared.PanReportAsync(_item.Id, reason);
            _note.Dyn(TextBlock.ForegroundProperty, "accent");
        }
        catch (Exception ex)
        {
            _note.Text = ex.Message;
            _note.Dyn(TextBlock.ForegroundProperty, "error");
        }
    }

    /// <summary>
    /// Deletes on the server using the item id and _did, then awaits _onChanged so the caller can
    /// rebuild. The card does not remove itself. On failure the error goes to _note.
    /// </summary>
    private async Task DeleteAsync()
    {
        try
        {
            await ApiClient.Shared.PanDeleteAsync(_item.Id, _did);
            if (_onChanged is not null) await _onChanged();
        }
        catch (Exception ex)
        {
            _note.Text = ex.Message;
            _note.Dyn(TextBlock.ForegroundProperty, "error");
        }
    }

    /// <summary>
    /// Vertically centered text for the header row. When mono is set, a monospace font list is
    /// used.
    /// </summary>
    private static TextBlock Plain(string text, double size, string colorKey, bool mono = false)
    {
        var block = new TextBlock { Text = text, FontSize = size, VerticalAlignment = VerticalAlignment.Center }
            .Dyn(TextBlock.ForegroundProperty, colorKey);
        if (mono) block.FontFamily = FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace");
        return block;
    }

    /// <summary>
    /// Outlined badge: the text and border share one color key, and there is no background fill.
    /// </summary>
    private static Control Badge(string text, string colorKey)
    {
        var label = new TextBlock { Text = text, FontSize = 11.5 }
            .Dyn(TextBlock.ForegroundProperty, colorKey);
        var badge = new Border
        {
            Padding = new Thickness(7, 2),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = label,
        };
        return badge.Dyn(Border.BorderBrushProperty, colorKey);
    }
}
