using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalmeZo.Models;

namespace GalmeZo.Views;

// Vue Films : carte (poster + titre). Le recouvrement (score, rang,
// année ↔ « Mis à jour », bannière) vit dans le panel du poster.
// Swap année ↔ « Mis à jour » au survol : l'état hover vit dans la carte.
public sealed class PosterCard : UserControl
{
    /// <summary>
    /// The "updated" chip always exists so SetHover can toggle it without null checks, even when it
    /// is never added to the panel.
    /// </summary>
    private readonly Border _updatedChip;
    /// <summary>
    /// Null when the card shows a rank or has no year; SetHover must then leave the year alone.
    /// </summary>
    private readonly Border? _yearChip;
    /// <summary>
    /// Computed once at construction; the card never re-checks the date, so a card built before
    /// midnight keeps its state.
    /// </summary>
    private readonly bool _hasUpdated;

    public PosterCard(Item item, string? today = null)
    {
        Cursor = new Cursor(StandardCursorType.Hand);

        // Panel du poster = recouvrement : image en fond, chips par-dessus.
        var poster = new AsyncImage
        {
            Url = item.Image,
            CornerRadius = new CornerRadius(8),
        };
        // Children of a Panel stack in insertion order, so the poster goes first as the background
        // and each later chip is drawn above it.
        var panel = new Panel();
        panel.Children.Add(poster);

        // Score : seulement s'il est parlant (> 1).
        if (item.ScoreValue is { } s && s > 1)
            panel.Children.Add(Chip(s.ToString("0.0"), CardStyle.Score,
                FontWeight.Bold, HorizontalAlignment.Left, VerticalAlignment.Top));

        // Année ↔ « Mis à jour » : la carte a été mise à jour aujourd'hui
        // (char_date == today) → badge « Mis à jour », et la carte montre au
        // survol l'année qu'elle masque par défaut. Un classement n'a pas
        // d'année : c'est le rang qui occupe le coin.
        _hasUpdated = today != null && item.CharDate != null && today == item.CharDate;
        // Rank wins over year: a ranked card never gets a year chip, so hovering only hides the
        // "updated" chip.
        if (item.Rank is { } rank)
        {
            panel.Children.Add(RankChip(rank));
        }
        else if (item.Year is { } year)
        {
            _yearChip = Chip(year, CardStyle.YearText,
                FontWeight.SemiBold, HorizontalAlignment.Right, VerticalAlignment.Top);
            // With an update, the year starts hidden and only appears on hover.
            _yearChip.IsVisible = !_hasUpdated;   // "Mis à jour" prime hors survol
            panel.Children.Add(_yearChip);
        }

        // « Mis à jour » : ajouté dès qu'il y a une mise à jour ou une année
        // (caché si pas de mise à jour), la visibilité seule bascule au survol.
        _updatedChip = new Border
        {
            Padding = new Thickness(8, 3),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            // Arrondi en bas-gauche seul : suit le coin de la carte (r=8).
            CornerRadius = new CornerRadius(0, 0, 0, 8),
            IsVisible = _hasUpdated,
            Child = new TextBlock
            {
                Text = L10nFns.L("今日更新"), FontSize = 10.5,
                FontWeight = FontWeight.Bold,
            }.Dyn(TextBlock.ForegroundProperty, "onAccent"),
        }.Dyn(Border.BackgroundProperty, "accent");
        // Without an update, the chip is added hidden and stays hidden, because SetHover returns
        // early when there is no update.
        if (_hasUpdated || _yearChip != null)
            panel.Children.Add(_updatedChip);

        // Bannière (en bas, sur toute la largeur) : gradient sombre pour la
        // lisibilité.
        if (!string.IsNullOrEmpty(item.Badge))
        {
            // Added last so the banner sits above the poster and the other chips.
            panel.Children.Add(new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                // 14 en haut : place pour le dégradé.
                Padding = new Thickness(8, 14, 8, 5),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Palette.Fixed(0x000000, 0.80), 0),
                        new GradientStop(Palette.Fixed(0x000000, 0.0), 1),
                    },
                },
                Child = new TextBlock
                {
                    Text = item.Badge,
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                },
            });
        }

        // ClipToBounds arrondit le recouvrement sur les coins de la carte.
        var overlay = new Border
        {
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = panel,
        };

        // Ratio constant même sans image.
        var box = new AspectBox { Child = overlay };

        // MinHeight of 38 reserves two lines at size 14, so one-line titles do not shift the rows
        // of neighbouring cards.
        var title = new TextBlock
        {
            Text = item.Title,
            FontSize = 14,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MinHeight = 38, // 2 lignes : titres alignés entre cartes
        }.Dyn(TextBlock.ForegroundProperty, "text");

        // The poster box comes before the title, so clicks on either reach the card's
        // PointerPressed.
        Content = new StackPanel { Spacing = 8, Children = { box, title } };

        // Hover : bascule le swap année ↔ « Mis à jour ».
        PointerEntered += (_, _) => SetHover(true);
        PointerExited += (_, _) => SetHover(false);
    }

    /// <summary>
    /// Swaps which of the two top-right chips is visible: true shows the year, false shows the
    /// "updated" badge.
    /// </summary>
    private void SetHover(bool hovering)
    {
        // With no update there is nothing to swap: the year chip stays visible as set at
        // construction.
        if (!_hasUpdated) return;
        _updatedChip.IsVisible = !hovering;
        if (_yearChip != null) _yearChip.IsVisible = hovering;
    }

    private static Border Chip(string text, Color foreground, FontWeight weight,
        HorizontalAlignment h, VerticalAlignment v) => new()
    {
        Background = new SolidColorBrush(CardStyle.ChipBg),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(6, 2),
        Margin = new Thickness(6),
        HorizontalAlignment = h,
        VerticalAlignment = v,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = weight,
            Foreground = new SolidColorBrush(foreground),
        },
    };

    // Classement : 1-3 en or/argent/bronze, le reste en gris.
    private static Border RankChip(int rank)
    {
        // bg and fg are 0xRRGGBB values passed to Palette.Fixed.
        var (bg, fg) = rank switch
        {
            1 => (0xF5C518u, 0x1A1200u), // or
            2 => (0xC9D2DAu, 0x14181Cu), // argent
            3 => (0xD08A4Fu, 0x1A1200u), // bronze
            _ => (0x0A0D10u, 0xD9DBDCu), // gris translucide
        };
        // Ranks 1 to 3 get an opaque background; every other rank, including 0 and negatives, gets
        // the grey at 0.72 opacity.
        return new Border
        {
            Background = new SolidColorBrush(rank <= 3
                ? Palette.Fixed(bg) : Palette.Fixed(bg, 0.72)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 2),
            Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = rank.ToString(),
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Palette.Fixed(fg)),
            },
        };
    }
}
