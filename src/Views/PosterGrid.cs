using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using GalmeZo.Models;

namespace GalmeZo.Views;

// Grille de cartes-affiches : 7 colonnes, gouttières fixes entre colonnes et
// entre lignes ; un clic sur une carte remonte son identifiant.
public sealed class PosterGrid : UserControl
{
    public PosterGrid(IReadOnlyList<Item> items, string? today = null,
        Action<string>? onSelect = null)
    {
        // 6 pistes de gouttières + 7 de colonnes : les colonnes prennent leur
        // largeur du cadre (fluide) en gardant des gouttières étroites.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(),
        };
        // This builds 13 column tracks: star columns at even indexes, 18 px gutters at odd
        // indexes.
        for (int c = 0; c < 7; c++)
        {
            if (c > 0) grid.ColumnDefinitions.Add(
                new ColumnDefinition(18, GridUnitType.Pixel));
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }
        // Ceiling division: 15 items give 3 rows, 14 give 2, and 0 give no rows.
        int rows = (items.Count + 6) / 7;
        for (int r = 0; r < rows; r++)
        {
            // Each row after the first is preceded by a 22 px gutter, so content rows sit at even
            // indexes.
            if (r > 0) grid.RowDefinitions.Add(
                new RowDefinition(22, GridUnitType.Pixel));
            grid.RowDefinitions.Add(
                new RowDefinition(Avalonia.Controls.GridLength.Auto));
        }
        for (int i = 0; i < items.Count; i++)
        {
            // A per-iteration local, so each click handler reports its own item rather than the
            // last one.
            var item = items[i];
            var card = new PosterCard(item, today);
            // The index is doubled to skip gutter tracks: item 9 lands in column 4 (the third
            // card) and row 2.
            Grid.SetColumn(card, (i % 7) * 2);
            Grid.SetRow(card, (i / 7) * 2);
            if (onSelect != null)
                card.PointerPressed += (_, _) => onSelect(item.Did);
            grid.Children.Add(card);
        }
        Content = grid;
    }
}
