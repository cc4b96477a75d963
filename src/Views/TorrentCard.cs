/*
 * Builds a card control for one torrent entry, with the name, an optional size, a copy-magnet
 * button and a bottom row showing the listing date and heat. The constructor assembles the whole
 * visual tree once from the Torrent and keeps the did and torrent in fields. The copy button later
 * uses those fields in CopyMagnetAsync, which passes the login gate, fetches the magnet through
 * ApiClient and writes it to the clipboard. The separate name click is passed to the caller's
 * onDownload callback instead.
 */
using System;

using Avalonia;

using Avalonia.Controls;

using Avalonia.Controls.Primitives;

using Avalonia.Input;
using Avalonia.Input.Platform;

using Avalonia.Layout;

using Avalonia.Media;

using GalmeZo.Models;

using GalmeZo.Network;

using System.Threading.Tasks;



namespace GalmeZo.Views

{

    /// <summary>种子卡片：文件名、大小、复制磁力按钮，底部"收录时间+热度"。

    ///   近期新增的条目在收录时间旁点亮一枚红色「新」徽章。</summary>

    public sealed class TorrentCard : UserControl

    {

        /// <summary>
        /// Counts a date as new when it sorts at or after yesterday's date on the UTC+8 calendar.
        /// The ordinal string comparison follows chronological order only if the date has the same
        /// zero-padded yyyy/MM/dd shape.
        /// </summary>
        public static bool IsNew(string date) =>

            string.CompareOrdinal(date, DateTime.UtcNow.AddHours(8).AddDays(-1).ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture)) >= 0;

        /// <summary>
        /// Kept with _torrent so CopyMagnetAsync can ask the API for this entry's resource by did
        /// and torrent Index.
        /// </summary>
        private readonly string _did;

        private readonly Torrent _torrent;



        /// <summary>
        /// onDownload may be null, in which case clicking the name does nothing.
        /// </summary>
        public TorrentCard(string did, Torrent torrent, Action<string, Torrent>? onDownload)

        {

            _did = did;

            _torrent = torrent;



            var name = new TextBlock

            {

                Text = torrent.Name, FontSize = 14,

                MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis,

                VerticalAlignment = VerticalAlignment.Center,

            }.Dyn(TextBlock.ForegroundProperty, "text");

            name.Cursor = new Cursor(StandardCursorType.Hand);

            name.PointerPressed += (_, _) => onDownload?.Invoke(did, torrent);

            // Hover swaps the name to the accent key with an underline, and exit restores the text
            // key, so the name reads as a link.
            name.PointerEntered += (_, _) =>

            { name.Dyn(TextBlock.ForegroundProperty, "accent"); name.TextDecorations = TextDecorations.Underline; };

            name.PointerExited += (_, _) =>

            { name.Dyn(TextBlock.ForegroundProperty, "text"); name.TextDecorations = null; };



            // The name column takes the remaining width so long names trim with an ellipsis, while
            // the size and action columns size to their content.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

            Grid.SetColumn(name, 0);

            header.Children.Add(name);



            // With no size text, column 1 stays empty and its Auto width collapses to zero.
            if (!string.IsNullOrEmpty(torrent.Size))

            {

                var size = new TextBlock

                {

                    Text = torrent.Size, FontSize = 12,

                    FontFamily = FontFamily.Parse("Consolas, Menlo, DejaVu Sans Mono, monospace"),

                    Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center,

                }.Dyn(TextBlock.ForegroundProperty, "warn");

                Grid.SetColumn(size, 1);

                header.Children.Add(size);

            }



            var copy = new Button

            {

                Content = new TextBlock { Text = L10nFns.L("复制磁力"), FontSize = 12 },

                Padding = new Thickness(12, 4), CornerRadius = new CornerRadius(6),

                BorderThickness = new Thickness(1), Cursor = new Cursor(StandardCursorType.Hand),

            };

            copy.Dyn(TemplatedControl.BackgroundProperty, "surface2");

            copy.Dyn(TemplatedControl.BorderBrushProperty, "border");

            copy.Dyn(TemplatedControl.ForegroundProperty, "textDim");

            // The task is discarded, so any exception not caught inside CopyMagnetAsync goes
            // unobserved.
            copy.Click += (_, _) => _ = CopyMagnetAsync(copy);

            Control actions = copy;

            // A priced entry puts a lock label before the button, and the stack replaces the bare
            // button in column 2.
            if (torrent.Price > 0)

            {

                var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

                stack.Children.Add(new TextBlock { Text = L10nFns.L($"🔒 {torrent.Price} BT币"), FontSize = 12.0, VerticalAlignment = VerticalAlignment.Center }.Dyn(TextBlock.ForegroundProperty, "warn"));

                stack.Children.Add(copy);

                actions = stack;

            }

            Grid.SetColumn(actions, 2);

            header.Children.Add(actions);



            var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var dateText = new TextBlock

            {

                Text = string.IsNullOrEmpty(torrent.Date) ? "" : L10nFns.L("收录时间：") + torrent.Date,

                FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,

            }.Dyn(TextBlock.ForegroundProperty, "textFaint");

            // dateBlock becomes a label-plus-badge stack only for new entries, so the grid code
            // below places either shape the same way.
            Control dateBlock = dateText;

            // 近期新增 → 收录时间旁点亮一枚红色「新」徽章（白字，不随主题变）。

            if (!string.IsNullOrEmpty(torrent.Date) && IsNew(torrent.Date))

            {

                var badge = new Border

                {

                    Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x4D, 0x4F)),

                    CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0),

                    Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,

                    Child = new TextBlock { Text = L10nFns.L("新"), FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = Brushes.White },

                };

                ToolTip.SetTip(badge, L10nFns.L("48 小时内新增"));

                dateBlock = new StackPanel { Orientation = Orientation.Horizontal, Children = { dateText, badge } };

            }

            var heat = new TextBlock { Text = L10nFns.L("热度:") + torrent.Heat, FontSize = 11.5 }.Dyn(TextBlock.ForegroundProperty, "textFaint");

            Grid.SetColumn(dateBlock, 0);

            Grid.SetColumn(heat, 1);

            bottom.Children.Add(dateBlock);

            bottom.Children.Add(heat);



            // Both theme keys go on the outer border, and the header and bottom rows stack 5
            // pixels apart.
            Content = new Border

            {

                Padding = new Thickness(16, 14),

                CornerRadius = new CornerRadius(10),

                BorderThickness = new Thickness(1),

                Child = new StackPanel { Spacing = 5, Children = { header, bottom } },

            }.Dyn(Border.BackgroundProperty, "surface").Dyn(Border.BorderBrushProperty, "borderSoft");

        }



        /// <summary>
        /// retried limits the token refresh to a single attempt per click.
        /// </summary>
        private async Task CopyMagnetAsync(Button button, bool retried = false)

        {

            // The label is the TextBlock set in the constructor, and it is rewritten in place for
            // every status message.
            if (button.Content is not TextBlock label) return;

            // If the login gate fails, the method returns before the button is disabled, so it
            // stays usable.
            if (!await LoginGate.EnsureAsync(this)) return;



            // Disabling stops a second click from starting a parallel fetch while this one runs.
            button.IsEnabled = false;

            label.Text = L10nFns.L("复制中…");

            try

            {

                var res = await ApiClient.Shared.ResAsync(_did, _torrent.Index);

                // An empty magnet is turned into an exception so it reaches the generic failure
                // path below.
                if (string.IsNullOrEmpty(res.Magnet))

                    throw new InvalidOperationException(L10nFns.L("没有拿到磁力链接"));

                var clip = TopLevel.GetTopLevel(this)?.Clipboard

                           ?? throw new InvalidOperationException(L10nFns.L("剪贴板不可用"));

                await clip.SetTextAsync(res.Magnet);

                label.Text = L10nFns.L("复制成功");

                // On success the button is not re-enabled and keeps the copied colours.
                button.Dyn(TemplatedControl.BackgroundProperty, "copiedBg");

                label.Dyn(TextBlock.ForegroundProperty, "copiedText");

            }

            catch (Exception ex) when (LoginGate.IsUnauthorized(ex) && !retried)

            {

                // 令牌过期：重新登录，成功后再取一次磁链写入剪贴板。

                label.Text = L10nFns.L("复制磁力");

                button.IsEnabled = true;

                // The recursive call passes retried as true. A second unauthorized error then
                // fails the filter above and lands in the generic catch.
                if (await LoginGate.ReloginAsync(this)) await CopyMagnetAsync(button, retried: true);

            }

            catch (Exception ex)

            {

                label.Text = L10nFns.L("复制失败");

                ToolTip.SetTip(button, ex.Message);

                ToolTip.SetIsOpen(button, true);

                // The error tooltip stays open for 2.5 seconds, and then the label and enabled
                // state are restored so the user can retry.
                await Task.Delay(2500);

                ToolTip.SetIsOpen(button, false);

                label.Text = L10nFns.L("复制磁力");

                button.IsEnabled = true;

            }

        }

    }

}
